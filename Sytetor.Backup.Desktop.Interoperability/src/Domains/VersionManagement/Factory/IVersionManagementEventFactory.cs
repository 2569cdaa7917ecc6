/*
 * Builds the events of version management: a version being ready, a request for a version, and the
 * outcome of a download.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Factory
{
    public interface IVersionManagementEventFactory : IEventFactory
    {
        /// <summary>
        /// Takes each property of the version as a separate argument, where the overload below
        /// takes them from a VersionInfo.
        /// </summary>
        VersionReadyEvent CreateVersionReadyEvent(
            string operationId,
            File file,
            VersionType versionType,
            string versionPath,
            string hash,
            long versionLength,
            long realLength,
            string signaturePath,
            GetVersionReadyEvent? baseEvent = null,
            CancellationToken ct = default);

        /// <summary>
        /// Takes the version data from a VersionInfo, and the file is optional here, unlike in the
        /// overload above.
        /// </summary>
        VersionReadyEvent CreateVersionReadyEvent(
            string operationId,
            VersionInfo versionInfo,
            File? file = null,
            GetVersionReadyEvent? baseEvent = null,
            CancellationToken ct = default);

        GetVersionReadyEvent CreateGetVersionReadyEvent(
            File file,
            bool createNewLocalVersion,
            CancellationToken ct = default);

        /// <summary>
        /// Unlike the other factory methods, takes no cancellation token and needs the topic and
        /// source from the caller.
        /// </summary>
        DownloadEvent CreateDownloadEvent(
            string topic,
            object source,
            File file,
            bool isSucceeded,
            string operationId,
            string destination);
    }
}
