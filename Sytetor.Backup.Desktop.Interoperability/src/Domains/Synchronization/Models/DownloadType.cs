/*
 * What a download request fetches: a version, a signature or a folder.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;

public enum DownloadType
{
    Version,
    Signature,
    Folder
}
