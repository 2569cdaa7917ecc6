/*
 * Holds two ids, MonitoredId and ParentId, both as required longs.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Folder;
public class FolderExpandRequestInfo
{
    public long MonitoredId { get; set; }
    public long ParentId { get; set; }
}
