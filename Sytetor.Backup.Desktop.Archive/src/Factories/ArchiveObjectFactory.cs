/*
 * Extends the shared object factory with an archive builder that packs a file and its local
 * version's path, hash and length into a version-ready event for one operation.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Factories;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Archive.Factories
{
    public class ArchiveObjectFactory : ObjectFactory, IArchiveObjectFactory
    {
        /// <summary>
        /// Declared with new, so it hides the base method: a call through an ObjectFactory-typed
        /// reference reaches the base version instead.
        /// </summary>
        public new VersionReadyEvent CreateVersionReadyEvent(string operationId, File file, string versionPath, string hash, long versionLenght)
        {
            var versionReadyEvent = new VersionReadyEvent
            {
                OperationId = operationId
            };
            versionReadyEvent.File = file;
            // A fresh VersionInfo is built on every call, so no two events share one.
            versionReadyEvent.LocalVersionInfo = new VersionInfo
            {
                VersionPath = versionPath,
                VersionHash = hash,
                VersionLength = versionLenght
            };
            return versionReadyEvent;
        }
    }
}
