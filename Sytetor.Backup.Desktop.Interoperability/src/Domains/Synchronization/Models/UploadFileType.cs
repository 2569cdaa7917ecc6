namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
/// <summary>
/// Whether an upload carries the file's content or its signature.
/// </summary>
public enum UploadFileType
{
    File,
    Signature
}
