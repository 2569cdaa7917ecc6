/*
 * Describes a database backup file version by file id, name, two lengths and type; the nullable Id
 * may stay unset.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;

public class DatabaseBackupFileVersionCreateRequestInfo
{
    public long? Id { get; set; }
    public long FileId { get; set; }
    public string Name { get; set; }
    public long Length { get; set; }
    public long RealLength { get; set; }
    public string VersionType { get; set; }
    
}
