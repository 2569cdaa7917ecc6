/*
 * Carries what is needed to add a folder to backup: its path, known-folder and policy flags with
 * the known folder's name and path, an asset origin, and how synchronization starts.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
    public class AddFolderRequest
    {
        public string Path { get; set; }
        public bool IsKnownFolder { get; set; }
        public string KnownFolderName { get; set; }
        public string KnownFolderPath { get; set; }
        public bool IsPolicyFolder { get; set; }
        public AssetOrigin Origin { get; set; }
        public ActivityFireType SynchronizationStartType { get; set; }
    }
}
