/*
 * Describes a new version of a backed-up database file sent to the API: the parent file id, a
 * name, two lengths and a version type string. No property has a key mapping, so each is written
 * under its own name.
 */
using Newtonsoft.Json;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Organization.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.WatchDog.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.Installation;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup
{
    public class DatabaseBackupFileVersionCreateRequestInfo
    {
        /// <summary>
        /// Nullable, so a request can carry no id; FileId, by contrast, is always written, as 0 if
        /// unset.
        /// </summary>
        public long? Id { get; set; }
        public long FileId { get; set; }
        public string Name { get; set; }
        public long Length { get; set; }
        public long RealLength { get; set; }
        public string VersionType { get; set; }
    }
}
