/*
 * Restore order kinds: None 0, then Browse, File and their Vss variants 1 to 4.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models
{
    public enum UsnRestoreOrderType
    {
        None = 0,
        Browse = 1,
        File = 2,
        VssBrowse = 3,
        VssFile = 4
    }
}
