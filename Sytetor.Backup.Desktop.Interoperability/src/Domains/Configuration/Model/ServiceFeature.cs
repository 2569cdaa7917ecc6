/*
 * Named service feature with an on/off flag and long quota and usage amounts.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;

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
