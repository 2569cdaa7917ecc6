/*
 * Lists current and recent uploads, cancels or clears upload tasks, and prepares a file version
 * for upload. CreateUploadVersionAsync asks the version service for a local version and makes sure
 * the file and a suitable version exist in the cloud. It then starts the upload through the file
 * API and returns a VersionReadyEvent that carries the upload operation id. The file entity from
 * the incoming event is changed in place and saved to the file repository along the way.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using FileVersionInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileVersionInfo;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;

namespace Sytetor.Backup.Desktop.Synchronization.Services
{
    public partial class FileUploadService : ServiceBase<ISynchronizationServiceContext>, IFileUploadService
    {
        public async Task<IServiceResponse<IEnumerable<SynchronizationInfo>>> GetSynchronizationListAsync()
        {
            // Only tasks below full progress that are not cancelled count as current. ToList runs
            // inside the repository scope, so the query completes before the scope ends.
            var currentUploadTasks = (await _uploadTaskRepositoryFactory.ScopeAsync(
                async (IRepository<UploadTask, long> repository) =>
                    (await repository.QueryLazyAsync(x =>
                        x.Progress < 1.0 && x.Status != FileTransferStatus.Cancelled)).ToList())).ToList();

            // Holds the file ids that are uploading now, so history entries for those files are
            // left out and no file is listed twice.
            var currentlyUploadingFileIds = currentUploadTasks.Select(currentUpload => currentUpload.FileId).ToHashSet();

            // Active tasks come first, in ascending progress, followed by the history in reverse
            // order; Union keeps that order and drops any item equal to one already listed.
            // Example: tasks at 0.8 and 0.2 list as 0.2, then 0.8, then the history items.
            var tasksInSyncList = currentUploadTasks
                .Select(x => Context.ObjectFactory.CreateSynchronizationInfo(x))
                .OrderBy(x => x.Progress)
                .Union(_syncHistory.Reverse()
                    .Where(historyItem => !currentlyUploadingFileIds.Contains(historyItem.FileId)))
                .ToList();
            
            return Context.MessageFactory.CreateServiceResponse<IEnumerable<SynchronizationInfo>>(
                this,
                tasksInSyncList);
        }

        /// <summary>
        /// Returns null, meaning no event, when cancellation was requested before any work starts
        /// or when the file is gone from disk.
        /// </summary>
        private async Task<VersionReadyEvent> CreateUploadVersionAsync(GetVersionReadyEvent @event,
            CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
            {
                return null;
            }

            if (!System.IO.File.Exists(@event.File.Path))
            {
                Logger.LogDebug("Sync denied. File doesn't exist anymore: {file}", @event.File);
                return null;
            }

            var verRes = await _vmService.CreateVersionAsync(
                Context.MessageFactory.CreateServiceRequest(this, @event.File), ct);

            verRes.ThrowIfFailedOrNull("Version creation failed!");

            // The length of the version file on disk goes into the event next to the source file's
            // own length.
            var info = new FileInfo(verRes.Data.VersionPath);

            // Cancellation after the version was built still returns an event, with a null
            // operation id and no cloud calls, so the version data is not lost.
            if (ct.IsCancellationRequested)
            {
                return _vmService.Context.EventFactory.CreateVersionReadyEvent(
                    null,
                    @event.File,
                    verRes.Data.VersionType,
                    verRes.Data.VersionPath,
                    verRes.Data.VersionHash,
                    info.Length,
                    @event.File.Length,
                    verRes.Data.SignaturePath,
                    @event, 
                    ct);
            }

            // A file with no cloud id must first be created in the cloud, which needs the parent
            // folder's cloud id.
            if (@event.File.CloudId == null)
            {
                if (@event.File.Parent?.CloudId == null)
                {
                    // Code -40401 covers a missing ParentId or an unloaded Parent, and -40402
                    // covers a parent without a cloud id; the message tells all three cases apart.
                    throw Context.MessageFactory.CreateActivityException(this,
                        ActivityOrigin.LocalService,
                        ActivityDomain.Core,
                        ActivityCharacteristics.Execute,
                        ActivityExceptionType.InvalidInput,
                        !@event.File.ParentId.HasValue || @event.File.Parent == null ? -40401 : -40402,
                        string.Empty,
                        !@event.File.ParentId.HasValue
                            ? "ParentId is null!"
                            : @event.File.Parent == null
                                ? "Parent is null!"
                                : "Parent folder's CloudId is null!");
                }

                var cloudFile =
                    await _fileApi.CreateFileAsync(@event.File);

                // The new cloud id is saved locally at once, with referenced entities left out of
                // the update.
                @event.File.CloudId = cloudFile.Id;
                @event.File.CloudFile = cloudFile;

                await _fileRepo.UpdateAsync(@event.File, options => options.UpdateReferencedEntities = false);

                @event.File.CloudVersions ??= new List<FileVersionInfo>();

                // A new cloud file has no version yet; the one to upload is created below.
                if (cloudFile.LastVersion != null) @event.File.CloudVersions?.Add(cloudFile.LastVersion);
                // The last active version is added only when its number differs from the last
                // version's, so the same version is not listed twice.
                if (cloudFile.LastActiveVersion != null && cloudFile.LastActiveVersion.VersionNumber != cloudFile.LastVersion.VersionNumber)
                {
                    @event.File.CloudVersions?.Add(cloudFile.LastActiveVersion);
                }
            }

            // A new cloud version is made when the event asks for one, when the last cloud version
            // is missing or its StatusId is not 1, or when its type differs from the lowercase
            // name of the local version type.
            if (@event.CreateNewCloudVersion || @event.File.CloudLastVersion is not {StatusId: 1} ||
                @event.File.CloudLastVersion.VersionType != verRes.Data.VersionType.ToString().ToLowerInvariant())
            {
                var ve = await _versionApi.CreateFileVersionAsync(@event.File, new()
                {
                    FileId = @event.File.CloudId ?? -1,
                    Length = verRes.Data.VersionLength,
                    Name = @event.File.Name,
                    RealLength = verRes.Data.RealLength,
                    VersionType = verRes.Data.VersionType.ToString().ToLower(),
                    VersionPath = @event.File.Path
                });

                @event.File.CloudVersions ??= new List<FileVersionInfo>();

                @event.File.CloudVersions?.Add(ve);
            }

            // The deletion mark is cleared before the upload, so the uploaded and saved file
            // counts as not deleted.
            @event.File.DeletedAt = null;

            var opRes = await _fileApi.UploadFileAsync(@event.File);

            // The local record is updated only if it still exists in the repository.
            if (await _fileRepo.GetAsync(@event.File.Id) != null)
            {
                await _fileRepo.UpdateAsync(@event.File, options => options.UpdateReferencedEntities = false);
            }

            var readyEvent = _vmService.Context.EventFactory.CreateVersionReadyEvent(
                opRes.OperationId,
                @event.File,
                verRes.Data.VersionType,
                verRes.Data.VersionPath,
                verRes.Data.VersionHash,
                info.Length,
                @event.File.Length,
                verRes.Data.SignaturePath,
                @event, 
                ct);
            // The incoming retry count is copied onto the new event so it is not reset between
            // stages.
            readyEvent.NumberOfRetries = @event.NumberOfRetries;
            return readyEvent;
        }

        public async Task<IServiceResponse<bool>> CancelUploadAsync(IServiceRequest<long> request)
        {
            return Context.MessageFactory.CreateServiceResponse(this, await CancelUploadInternal(request.Data, true));
        }

        public async Task<IServiceResponse<bool>> ClearUploadTasksAsync(IServiceRequest request)
        {
            // Stored tasks are deleted one at a time in sequence, and the response is true
            // whatever each deletion returns.
            foreach (var uploadTask in await _uploadTaskRepo.GetAllAsync())
            {
                await DeleteUploadTaskAsync(uploadTask, true);
            }
            
            return Context.MessageFactory.CreateServiceResponse(this, true);
        }
    }
}
