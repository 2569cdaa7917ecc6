/*
 * Turns a request for a ready version into an uploaded file version. It returns null if
 * cancellation was requested before any work started or the local file is gone. Otherwise it asks
 * the version-management service to build a local version. If the file has no cloud record yet, it
 * creates one under the parent folder's cloud record and saves the cloud id. It registers a new
 * cloud version when needed, starts the upload, and saves the file. Finally it returns a
 * VersionReadyEvent that carries the upload's operation id and the incoming retry count.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.Synchronization.Services
{
    public partial class FileUploadService : ServiceBase<ISynchronizationServiceContext>, IFileUploadService, IExceptionInspector<UploadTask>
    {
        private async Task<VersionReadyEvent?> PrepareFileUploadAsync(GetVersionReadyEvent @event, CancellationToken ct)
        {
            // Checking before any work means a cancelled request creates no version and makes no
            // cloud calls.
            if (ct.IsCancellationRequested)
                return null;

            // The file can disappear between raising the event and handling it, and returning null
            // then produces no version event.
            if (!System.IO.File.Exists(@event.File.Path))
            {
                Logger.LogDebug("Sync denied. File doesn't exist anymore: {file}", @event.File);
                return null;
            }

            var createVmRequest = Context.MessageFactory
                .CreateServiceRequest<Interoperability.Domains.DataAccess.Model.File>(this, @event.File, ct);

            var vmResponse = await _vmService.CreateVersionAsync(createVmRequest, ct);
            // This throws on a failed or null response, so vmResponse.Data can be used below
            // without null checks.
            vmResponse.ThrowIfFailedOrNull("Version creation failed!");

            var versionFile = new System.IO.FileInfo(vmResponse.Data.VersionPath);

            // If cancellation comes after the version exists, an event with a null operation id is
            // still returned, so the built version is reported without any cloud call.
            if (ct.IsCancellationRequested)
                return _vmService.Context.EventFactory.CreateVersionReadyEvent(null,
                    fileLocationEventArgs: @event.File,
                    versionType: vmResponse.Data.VersionType,
                    path: vmResponse.Data.VersionPath,
                    hash: vmResponse.Data.VersionHash,
                    versionLength: versionFile.Length,
                    realLength: @event.File.Length,
                    signaturePath: vmResponse.Data.SignaturePath,
                    @event,
                    cancellationToken: ct);

            // With no CloudId the cloud has no record of this file, and creating one needs a
            // parent folder that already has a cloud id.
            if (@event.File.CloudId == null)
            {
                var parent = @event.File.Parent;

                if (parent is null or { CloudId: null })
                {
                    // When ParentId is set and Parent is loaded but has no CloudId, the code is
                    // -40402. Otherwise (ParentId null or Parent not loaded) it is -40401, and the
                    // description names the first failing check.
                    bool isParentFolderExists = @event.File.ParentId != null && parent is not null;

                    throw Context.MessageFactory.CreateActivityException(this,
                        ActivityOrigin.LocalService,
                        ActivityDomain.Synchronization,
                        characteristics: ActivityCharacteristics.Execute,
                        exceptionType: ActivityExceptionType.DataRelated,
                        code: isParentFolderExists ? -40402 : -40401,
                        reason: string.Empty,
                        description: @event.File.ParentId == null ? "ParentId is null!" :
                                     parent == null ? "Parent is null!" :
                                     "Parent folder's CloudId is null!");
                }

                var cloudFile = await _fileApi.CreateFileAsync(@event.File);

                @event.File.CloudId = cloudFile.Id;
                @event.File.CloudFile = cloudFile;

                // The new cloud id is saved before the version and upload calls, with
                // referenced-entity updates turned off.
                await _fileRepo.UpdateAsync(@event.File, options =>
                {
                    options.UpdateReferencedEntities = false;
                });

                @event.File.CloudVersions ??= new();
                @event.File.CloudVersions?.Add(cloudFile.LastVersion);

                // LastActiveVersion is added only when its version number differs from
                // LastVersion's, so the same version is not listed twice.
                if (cloudFile.LastActiveVersion != null &&
                    cloudFile.LastActiveVersion.VersionNumber != cloudFile.LastVersion.VersionNumber)
                    @event.File.CloudVersions?.Add(cloudFile.LastActiveVersion);
            }

            // A new cloud version is made when one is asked for, when the cloud has no last
            // version, when its StatusId is not 1, or when its type differs from the lowercased
            // local version type.
            if (@event.CreateNewCloudVersion ||
                @event.File.CloudLastVersion == null ||
                @event.File.CloudLastVersion.StatusId != 1L ||
                @event.File.CloudLastVersion.VersionType != vmResponse.Data.VersionType.ToString().ToLowerInvariant())
            {
                var versionApiResult = await _versionApi.CreateFileVersionAsync(@event.File, new Interoperability.Domains.FileSystem.Model.FileVersion
                {
                    FileId = @event.File.CloudId ?? -1,
                    Length = vmResponse.Data.VersionLength,
                    Name = @event.File.Name,
                    RealLength = vmResponse.Data.RealLength,
                    VersionType = vmResponse.Data.VersionType.ToString().ToLower(),
                    VersionPath = @event.File.Path
                });

                @event.File.CloudVersions ??= new();
                @event.File.CloudVersions?.Add(versionApiResult);
            }

            // DeletedAt is cleared before the upload and the save below.
            @event.File.DeletedAt = null;

            var uploadResponse = await _fileApi.UploadFileAsync(@event.File);

            // The file is reloaded by Id only to check that its row still exists, so a file
            // removed from the repository meanwhile is not written back.
            var dbFile = await _fileRepo.GetAsync(@event.File.Id);

            if (dbFile != null)
            {
                await _fileRepo.UpdateAsync(@event.File, options =>
                {
                    options.UpdateReferencedEntities = false;
                });
            }

            // Unlike the cancelled path, this event carries the upload's OperationId. Its
            // versionLength is measured on disk at VersionPath, while realLength comes from the
            // source file.
            var response = _vmService.Context.EventFactory.CreateVersionReadyEvent(uploadResponse.OperationId,
                                                                      fileLocationEventArgs: @event.File,
                                                                      versionType: vmResponse.Data.VersionType,
                                                                      path: vmResponse.Data.VersionPath,
                                                                      hash: vmResponse.Data.VersionHash,
                                                                      versionLength: versionFile.Length,
                                                                      realLength: @event.File.Length,
                                                                      signaturePath: vmResponse.Data.SignaturePath,
                                                                      @event,
                                                                      cancellationToken: ct);

            // The retry count is copied from the incoming event so it carries over to the next
            // stage.
            response.NumberOfRetries = @event.NumberOfRetries;
            return response;
        }
    }
}
