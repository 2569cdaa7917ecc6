namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
    /// <summary>
    /// The cloud's status ids of a file and its versions (FileInfo.StatusId, FileVersionInfo.StatusId).
    /// Stored is the id the upload service waits for after the content arrived; a version created
    /// before its content is transmitting.
    /// </summary>
    public static class FileVersionStatus
    {
        public const int Transmitting = 0;
        public const int Stored = 1;
        public const int Deleted = 3;
        public const int Moved = 4;
    }
}
