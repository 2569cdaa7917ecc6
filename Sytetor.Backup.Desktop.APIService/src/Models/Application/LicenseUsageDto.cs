/*
 * One licence item's usage line: its name, an enabled flag, and quota against amount used.
 */
namespace Sytetor.Backup.Desktop.APIService.Models.Application
{
    public class LicenseUsageDto
    {
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public long Quota { get; set; }
        public long Used { get; set; }
    }
}
