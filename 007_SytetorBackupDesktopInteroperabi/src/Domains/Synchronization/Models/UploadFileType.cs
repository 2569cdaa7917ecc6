namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
public enum UploadFileType
{
    BackupFile,
    BackupFileSignature
}
