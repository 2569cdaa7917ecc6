/*
 * Starts the cloud upload of one file version. It prepares the file for synchronization, reloads
 * the stored file record and fills in missing cloud data from the request. It then picks an upload
 * client by the file's managed type and publishes a version-ready event that ties the backend
 * operation id to the version's path, hash, lengths, signature and stream.
 */
#pragma warning disable CS1998

using System;
using System.IO;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using System.Management;
using System.Text.Json;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Data.ObjectModels;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.Settings;
using Microsoft.Extensions.Logging.Abstractions;
using Sytetor.Backup.Desktop.Interoperability.Extensions.Utility;

namespace Sytetor.Backup.Desktop.FileSystem.Service
{
    public partial class FileSystemCloudService : ServiceBase<IFileSystemContext>, IFileSystemCloudService, IExceptionProcessor<EmailBackupProfile>
    {
        /// <summary>
        /// Returns only true, and only once the event has been published; every failure path throws
        /// instead of returning false.
        /// </summary>
        public async Task<bool> PushFileVersionAsync(IServiceRequest<FileVersion> request)
        {
            var prepareFileForSynchronizationResponse = await this.PrepareFileForSynchronizationAsync(request);
            // Stops before any repository or network work if preparation failed or returned no
            // response.
            prepareFileForSynchronizationResponse.ThrowIfFailedOrNull("Invalid response!");

            // Forward file operation data
            var file = await this._fileRepository.GetAsync(request.Data.Id);
            // Cloud data already on the stored record takes precedence, and the request's
            // CloudFile and CloudVersions only fill gaps.
            if (file.CloudFile == null)
            {
                file.CloudFile = request.Data.CloudFile;
            }
            if (file.CloudVersions == null)
            {
                file.CloudVersions = request.Data.CloudVersions;
            }
            // The hash and hash date, unlike the cloud data above, are always overwritten with the
            // request's values.
            file.CurrentHash = request.Data.CurrentHash;
            file.CurrentHashDate = request.Data.CurrentHashDate;

            // Stays null after the switch only if the chosen client itself returned null, which
            // the check below turns into an exception.
            FileOperationInfo? fileOperationInfo = null;
            switch (file.ManagedType)
            {
                case Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.TalvoVelup_System:
                    // This client and the general file client below receive the whole merged
                    // record, so the values set above reach the upload.
                    fileOperationInfo = await this._databaseBackupFileApiClient.UploadFileAsync(file);
                    break;
                case Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.TalvoVelup_Email:
                    // The email client receives only the cloud id; if CloudId is null, reading
                    // Value throws an InvalidOperationException before any upload.
                    fileOperationInfo = await this._emailBackupApiClient.UploadPstFileAsync(file.CloudId!.Value);
                    break;
                case Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.TalvoVelup_General:
                    fileOperationInfo = await this._fileApiClient.UploadFileAsync(file);
                    break;
                case Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.Folder:
                    // Folder-like entries, unsupported file kinds and unknown types all throw a
                    // component exception instead of starting an upload.
                    throw this.Context.MessageFactory.CreateComponentException(this, "The specified filesystem entry is recognized as folder!");
                case Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.FileWorkspace_General:
                    throw this.Context.MessageFactory.CreateComponentException(this, "The specified filesystem entry is recognized as folder!");
                case Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.FileVirtual_General:
                    throw this.Context.MessageFactory.CreateComponentException(this, "The backup type of the file is not supported yet!");
                case Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.FileImage_General:
                    throw this.Context.MessageFactory.CreateComponentException(this, "The backup type of the file is not supported yet!");
                case Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.SpecialFile:
                    throw this.Context.MessageFactory.CreateComponentException(this, "File is not one of the backup types!");
                default:
                    throw this.Context.MessageFactory.CreateComponentException(this, "File is not one of the backup types!");
            }

            if (fileOperationInfo == null)
            {
                // Without a backend operation there is no operation id for the version-ready
                // event, so processing ends here.
                throw this.Context.MessageFactory.CreateComponentException(this, "Couldn't create a backend operation for requested file synchronization!");
            }

            // Progress file version cloud upload process
            var version = request.Data;
            // Upper-cases the first character so the text can match an enum member name; for
            // example, "abc" becomes "Abc". An empty VersionType throws here. Enum.Parse below is
            // case-sensitive, so all letters after the first must already match the member name.
            var versionType = version.VersionType[0].ToString().ToUpper() + version.VersionType[1..];

            var versionReadyEvent = this._versionManagementService.Context.EventFactory.CreateVersionReadyEvent(
                fileOperationInfo.OperationId,
                file,
                Enum.Parse<VersionType>(versionType),
                version.VersionPath,
                version.Hash,
                version.Length,
                version.RealLength,
                version.SignaturePath);
            // The stream is not a factory parameter, so it is attached to LocalVersionInfo after
            // creation and before publishing, so that subscribers receive it.
            versionReadyEvent.LocalVersionInfo.VersionStream = version.VersionStream;
            // The event is published on the topic the event itself carries, not on a topic chosen
            // by this service.
            await this.Context.Publisher.PublishAsync(versionReadyEvent, versionReadyEvent.Topic);

            return true;
        }
    }
}
