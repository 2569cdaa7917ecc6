/*
 * One unfollow record linking a folder to an installation by their ids, with its own id and
 * timestamps.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Folder
{
    public class UnFollowFolderInfo
    {
        public long Id { get; set; }
        public long FolderId { get; set; }
        public long InstallationId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
