/*
 * Data for creating a backup file record: name, path, owning backup item id, and Length and
 * RealLength kept as separate sizes.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

public class DatabaseBackupFileCreateRequestInfo
{
    public string Name { get; set; }
    public long Length { get; set; }
    public long RealLength { get; set; }
    public string Path { get; set; }
    public long BackupItemId { get; set; }
}
