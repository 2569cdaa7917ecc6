/*
 * Extends FileVersionRequest with an optional Id and ChainId plus a NativeVersionNumber; #nullable
 * enable makes the nullable annotations here take effect.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Newtonsoft.Json;

#nullable enable

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

public class DatabaseBackupFileVersionCreateRequest : FileVersionRequest
{
    public long? Id { get; set; }
    public string? ChainId { get; set; }
    public int NativeVersionNumber { get; set; }
}
