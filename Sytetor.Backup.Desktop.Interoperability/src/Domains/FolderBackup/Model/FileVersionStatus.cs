namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
    /// <summary>
    /// The cloud's status ids of a file and its versions (FileInfo.StatusId, FileVersionInfo.StatusId).
    /// Stored is the id the upload service waits for after the content arrived (CloudStatus.active);
    /// a version created before its content is transmitting (CloudStatus.waiting_upload).
    /// </summary>
    public static class FileVersionStatus
    {
        public const int Transmitting = 1;
        public const int Stored = 2;
        public const int Deleted = 5;
        public const int Moved = 4;
    }
}
