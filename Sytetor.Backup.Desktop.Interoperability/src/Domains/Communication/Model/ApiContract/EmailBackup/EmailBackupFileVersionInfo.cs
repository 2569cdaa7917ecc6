/*
 * Extends FileVersionRequest with a nullable Id, so the same version payload can be sent with or
 * without an id.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.EmailBackup
{
    public class EmailBackupFileVersionInfo : FileVersionRequest
    {
        public long? Id { get; set; }
    }
}
