/*
 * Holds a name, path, backup item id and two lengths for creating a backup file record; Length and
 * RealLength are set independently.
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
