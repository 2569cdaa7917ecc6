/*
 * Summarizes total storage use and quota, with ServiceFeature entries named File, Pst and Sql.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model
{
    public class LicenseFeatures
    {
        public long TotalUsed { get; set; }
        public long TotalQuota { get; set; }
        public ServiceFeature File { get; set; }
        public ServiceFeature Pst { get; set; }
        public ServiceFeature Sql { get; set; }
    }
}
