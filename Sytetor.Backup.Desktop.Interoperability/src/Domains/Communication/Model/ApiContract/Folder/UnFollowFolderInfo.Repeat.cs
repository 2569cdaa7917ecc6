/*
 * Links a folder to an installation by ids, with its own record id and timestamps.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Folder;

public class UnFollowFolderInfo
{
    public long Id { get; set; }
    public long FolderId { get; set; }
    public long InstallationId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
