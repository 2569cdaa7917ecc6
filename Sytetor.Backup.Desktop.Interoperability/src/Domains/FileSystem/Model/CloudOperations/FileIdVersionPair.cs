/*
 * A file id with an optional version number that may be null.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;

public class FileIdVersionPair
{
    public long FileId { get; set; }
    public long? VersionNumber { get; set; }
}
