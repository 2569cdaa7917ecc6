/*
 * Extends FileVersionRequest with a nullable Id, so a version can be sent with or without one.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.EmailBackup;

public class EmailBackupFileVersionInfo : FileVersionRequest 
{
    public long? Id { get; set; }
}
