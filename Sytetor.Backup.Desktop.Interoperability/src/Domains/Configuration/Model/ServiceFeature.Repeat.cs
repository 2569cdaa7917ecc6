/*
 * Reports one feature's name, whether it is enabled, and its quota and amount used.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model
{
    public class ServiceFeature
    {
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public long Quota { get; set; }
        public long Used { get; set; }
    }
}
