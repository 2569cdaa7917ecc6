/*
 * Extends FileVersionRequest with a nullable Id, a chain id string and a native version number for
 * database backup versions.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

public class DatabaseBackupFileVersionCreateRequest : FileVersionRequest
{
    public long? Id { get; set; }
    public string ChainId { get; set; }
    public int NativeVersionNumber { get; set; }
}
