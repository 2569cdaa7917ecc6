/*
 * The saved state of a reinstall. It holds the root folder, the current stage, the page reached
 * for folders and for files, and whether to overwrite. New instances start at page 1 with
 * overwrite on.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model
{
    public class ReinstallTask : BaseEntity<long>
    {
        public virtual Folder Folder { get; set; }  // The root folder of the reinstall operation.

        public ReinstallStage Stage { get; set; }

        public int FoldersPage { get; set; } = 1;

        public int FilesPage { get; set; } = 1;

        public bool Overwrite { get; set; } = true;
    }
}
