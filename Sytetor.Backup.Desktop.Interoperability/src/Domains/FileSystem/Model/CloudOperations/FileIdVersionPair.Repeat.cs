/*
 * Points at a file by id, with a version number that may be null.
 */
#nullable enable

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;

public class FileIdVersionPair
{
    public long FileId { get; set; }
    public long? VersionNumber { get; set; }
}
