/*
 * Request body pairing a monitored id with a parent id; both are non-nullable, so each is written,
 * as 0 if unset.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Folder
{
    public class FolderExpandRequestInfo
    {
        public long MonitoredId { get; set; }
        public long ParentId { get; set; }
    }
}
