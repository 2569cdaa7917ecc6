/*
 * Part of a partial cloud service class that prepares files and their versions for the cloud. One
 * helper loads stored file entities that match a local-to-cloud id map, with each file's Parent
 * included. Another asks the version management service to build a version of a file and wraps the
 * result in a FileVersion that has no local or cloud id yet. CreateFileAsync resolves or creates
 * the cloud file, builds a local version for it, then either updates the cloud's last version or
 * creates a new one.
 */
using Microsoft.Extensions.Logging;

using Sytetor.Backup.Desktop.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Components.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Cloud.Model.Account;
using Sytetor.Backup.Desktop.Interoperability.Domains.Cloud.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Bucket;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Cryptography.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Enums;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.UnitOfWork;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Enums;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Explorer;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.BackupProfiles;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Enums;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Sytetor.Backup.Desktop.Interoperability.Exceptions;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.SystemModel.Enums;
using Sytetor.Backup.Desktop.SystemModel.Extensions;

using System.Runtime.CompilerServices;

using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;

namespace Sytetor.Backup.Desktop.FileSystem.Service
{
    public partial class FileSystemCloudService
        : ServiceBase<IFileSystemContext>,
        IFileSystemCloudService,
        IExceptionProcessor<EmailBackupProfile>
    {
        /// <summary>
        /// Gets the lazy managed file collection.
        /// </summary>
        /// <param name="repository">The repository.</param>
        /// <param name="fileLocalIdCloudIdDictionary">The local id to cloud id map of the files.</param>
        /// <returns>Managed files</returns>
        private async Task<IEnumerable<File>> GetLazyManagedFileCollection(IRepository<File, long> repository, Dictionary<long, long?> fileLocalIdCloudIdDictionary)
        {
            // A file matches if its Id is a key of the map, or if it has a CloudId that appears
            // among the map's values. For the map {5: 42, 7: null}, files with Id 5 or 7 match,
            // and so does any file whose CloudId is 42. The null value adds no cloud-id match
            // because of the CloudId != null test.
            var files = (from item in await repository.QueryLazyAsync(
                file => fileLocalIdCloudIdDictionary.Keys.Contains(file.Id) ||
                        (file.CloudId != null && fileLocalIdCloudIdDictionary.Values.Contains(file.CloudId)), nameof(File.Parent))
                         select item).ToList();

            // The list can hold files whose Id is not a key, since they may have matched only by
            // cloud id.
            return files;
        }

        /// <summary>
        /// Creates the version asynchronous.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <returns>Task.</returns>
        private async Task<FileVersion> CreateVersionAsync(File file)
        {
            var request = Context.MessageFactory.CreateServiceRequest<File>(this, file);
            var response = await _versionManagementService.CreateVersionAsync(request);

            // The reads of response.Data below depend on this check passing.
            response.ThrowIfFailedOrNull("Version creation failed for file: " + file.Path);

            // The version type is stored as its lowercased string form. The creation time comes
            // from the local clock, not UTC. Both the local id and the cloud id start as null.
            var fileVersion = Context.ObjectFactory.CreateFileVersion(
                localId: null,
                localFileId: file.Id,
                cloudFileId: file.CloudId,
                fileName: file.Name,
                versionLength: response.Data.VersionLength,
                realLength: response.Data.RealLength,
                versionType: response.Data.VersionType.ToString().ToLowerInvariant(),
                cloudId: null,
                localCreationTime: DateTime.Now,
                versionStream: response.Data.VersionStream,
                versionPath: response.Data.VersionPath,
                signaturePath: response.Data.SignaturePath,
                versionHash: response.Data.VersionHash,
                path: null);
            return fileVersion;
        }

        /// <summary>
        /// Creates the file asynchronous.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <returns>Task.</returns>
        private async Task<(FileInfo FileInfo, FileVersion LocalFileVersion)> CreateFileAsync(File file)
        {
            // A known CloudId is looked up first. If there is no CloudId, or the lookup returns
            // null, a new cloud file is created instead. This keeps a file that already exists in
            // the cloud from being created a second time.
            var fileInfo = (file.CloudId.HasValue ? await _fileApiClient.GetFileAsync(file, file.CloudId.Value) : null) ??
                           await _fileApiClient.CreateFileAsync(file);
            // Only a last version whose StatusId equals 1 counts as existing. A file with no
            // LastVersion gives false.
            var cloudVersionExists = fileInfo.LastVersion?.StatusId == 1;
            var localFileVersion = await CreateLocalFileVersion(file);

            // Links the new local version to the cloud file that was resolved or created above.
            localFileVersion.FileCloudId = fileInfo?.Id;
            if (cloudVersionExists == true)
            {
                // Taking the cloud version's Id makes the update target that existing version
                // record instead of adding another one.
                localFileVersion.Id = fileInfo.LastVersion?.Id;
                await _fileVersionApiClient.UpdateFileVersionAsync(file, localFileVersion);
            }
            else
            {
                // With no qualifying last version in the cloud, the local version is sent as a new
                // version.
                await _fileVersionApiClient.CreateFileVersionAsync(file, localFileVersion);
            }

            // Returns the cloud file info together with the local version, whose FileCloudId was
            // set above and whose Id was set only on the update path.
            return (fileInfo, localFileVersion);
        }
    }
}
