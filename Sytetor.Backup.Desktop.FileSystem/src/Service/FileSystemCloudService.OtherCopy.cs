/*
 * Drives the cloud side of synchronizing one local file. A file or database backup is first
 * registered at the cloud and paired with its local version, and flags then decide whether that
 * version is announced, uploaded fragment by fragment, or downloaded.
 * StartFileSynchronizationAsync calls PrepareFileForSynchronizationAsync first and returns false
 * if it fails, so preparation has to succeed before any transfer happens. Transfers go through
 * ProcessFileTransferRequestAsync, which prefers transfers still alive for the file, revives
 * finished ones by initializing them into the local repository, and only then asks the API for a
 * new transfer. State is shared through ContextData and through event subscriptions whose handlers
 * release the semaphores that the upload and wait paths block on.
 */
using AutoMapper;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service.EventArgs;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.ProgressReporting.Contract;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.BackBlaze;
using Sytetor.Backup.Desktop.Interoperability.Domains.BackBlaze.Enumerations;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Enumerations;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Status;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Tools.Hashing;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Enumerations;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Extensions.Mapping;
using Sytetor.Backup.Desktop.Interoperability.Helpers.Validation;
using Sytetor.Backup.Desktop.Interoperability.Tools.Responses;
using Sytetor.Backup.Desktop.Interoperability.Tools.Responses.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ProgressReporting.Contract.Definitions.Enumerations;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model.EmailOptions;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service.Streams;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Tools.Security;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Tools.Versioning;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Extensions.History;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Model;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher.Messages;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;

namespace Sytetor.Backup.Desktop.FileSystem.Service;

public partial class FileSystemCloudService : ServiceBase<IFileSystemContext>, IFileSystemCloudService, IExceptionProcessor<EmailBackupProfile>
{
    #region Constructor and Properties

    /// <summary>
    /// Held repository used for direct lookups by id, as in the GetCloudFileAsync overload that
    /// takes a long.
    /// </summary>
    private readonly IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long> _fileRepository;
    /// <summary>
    /// Factory that is invoked at every use, in the transfer paths and in item initialization,
    /// rather than holding one repository for the whole class.
    /// </summary>
    private readonly Func<IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long>> _fileRepositoryFactory;
    private readonly IDataEntityRepository<DatabaseBackupItem, long> _databaseBackupItemRepository;
    private readonly IFileApiClient _fileApiClient;
    private readonly IFileVersionApiClient _fileVersionApiClient;
    private readonly IDatabaseBackupApiClient _databaseBackupApiClient;
    private readonly IDatabaseBackupFileApiClient _databaseBackupFileApiClient;
    private readonly IPstFileApiClient _emailBackupApiClient;
    private readonly IFileUploadService _fileUploadService;
    private readonly IVersionManagementService _versionManagementService;
    private readonly IConsumer<SynchronizationEvent> _synchronizationEventConsumer;
    private readonly IConsumer<DownloadEvent> _downloadEventConsumer;
    private readonly IExceptionProcessor<Interoperability.Domains.DataAccess.Model.File> _fileExceptionProcessor;
    private readonly IList<FileTransferItem> _fileTransferItems;
    private readonly FileTransferStatus[] _finishedFileTransferStatuses;
    /// <summary>
    /// Transfer statuses that count as ongoing. They split existing transfers into alive and not
    /// alive, and they decide whether the sync path waits for an assembly notification.
    /// </summary>
    private readonly FileTransferStatus[] _aliveFileTransferStatuses;
    private readonly CloudStatus[] _activeFileStatuses = {
        CloudStatus.New, CloudStatus.UploadingFileFragments, CloudStatus.AssemblingUploadedFileFragments
    };
    #endregion

    #region Public Service Methods

    /// <summary>
    /// Looks the file up at the cloud by the entity's Id, inside TryServiceResponseAsync, whose
    /// response carries the FileInfo.
    /// </summary>
    public async Task<IServiceResponse<FileInfo>> GetCloudFileAsync(IServiceRequest<Interoperability.Domains.DataAccess.Model.File> request)
    {
        var result = await TryServiceResponseAsync(async () =>
        {
            var fileInfo = await _fileApiClient.GetFileInfoAsync(request.Data.Id);
            return fileInfo;
        });

        return result;
    }

    /// <summary>
    /// Loads the entity from the held repository by id, then delegates to the entity overload with
    /// a request built from the incoming one through Reuse.
    /// </summary>
    public async Task<IServiceResponse<FileInfo>> GetCloudFileAsync(IServiceRequest<long> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var file = await _fileRepository.GetAsync(request.Data);
            return await GetCloudFileAsync(request.Reuse(file));
        });
    }

    public async Task<IServiceResponse<IEnumerable<FileVersionInfo>>> GetFileVersionsAsync(IServiceRequest<DomainItemSet<long>> request)
    {
        var result = await TryServiceResponseAsync(async () =>
        {
            var fileVersions = await _fileVersionApiClient.GetFileVersionHistoryAsync(request.Data.Id);
            // Returns the history in the reverse of the API's order. For example, an API list of
            // v1, v2, v3 comes back as v3, v2, v1.
            return fileVersions.Reverse().ToList();
        });

        return result;
    }

    public async Task<IServiceResponse<IEnumerable<FileVersionInfo>>> GetDownloadableFileVersionsAsync(IServiceRequest<DomainItemSet<long>> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            // If the inner call produced no data, the null-conditional Where yields null instead
            // of an empty sequence.
            var fileVersions = (await GetFileVersionsAsync(request)).Data;
            return fileVersions?.Where(version => version.StatusId == 2);
        });
    }

    public async Task<IServiceResponse<FileVersion>> PrepareFileForSynchronizationAsync(IServiceRequest<Interoperability.Domains.DataAccess.Model.File> request)
    {
        // Database backups go through EnsureDatabaseBackupFileAtCloud and every other file goes
        // through EnsureBackupFileAtCloud. Both return the cloud file info together with the local
        // FileVersion.
        var result = await TryServiceResponseAsync(async () =>
        {
            (FileInfo cloudFileInfo, FileVersion fileVersion) = request.Data.IsDatabaseBackup()
                ? await EnsureDatabaseBackupFileAtCloud(request.Data)
                : await EnsureBackupFileAtCloud(request.Data);


            // When either value is missing, no flags are set and the version, which may itself be
            // null, is returned as is.
            if(cloudFileInfo is not null && fileVersion is not null)
            {
                var changed = await _versionManagementService.DetectUpdateAsync(fileVersion);

                // Example: a changed version 0 whose cloud file is new and does not exist gets
                // NeedsToNotifyCloud false, NeedsToDownload false and NeedsToUpload true. An
                // unchanged file that is new at the cloud but exists there only needs a download.
                fileVersion.NeedsToNotifyCloud = changed && fileVersion.Version is not 0;
                fileVersion.NeedsToDownload = cloudFileInfo.IsNew && cloudFileInfo.Exists;
                fileVersion.NeedsToUpload = changed && (cloudFileInfo.IsNew || fileVersion.Version is 0);
                fileVersion.CloudFileInfo = cloudFileInfo;

                // The upload service gets the version only after every flag and CloudFileInfo are
                // set. The status it returns feeds the PreparationStatus branches below.
                var fileUploadTask = _fileUploadService.HandleFileUploadAsync(fileVersion);
                var uploadStatus = await fileUploadTask;

                // Status is picked in order: no cloud version, then a local version at the cloud
                // that uploaded and needs upload without download, then a local version that is
                // not at the cloud.
                if(!fileVersion.HasVersionAtCloud)
                {
                    fileVersion.PreparationStatus = PreparationStatus.VersionIsNotAtCloudYet;
                }
                else if(fileVersion.IsLocalVersionAtCloud is true
                    && uploadStatus is FileUploadStatus.Uploaded
                    && fileVersion is { NeedsToDownload: false, NeedsToUpload: true })
                {
                    fileVersion.PreparationStatus = PreparationStatus.VersionWillBeUploaded;
                }
                else if(fileVersion.IsLocalVersionAtCloud is false)
                {
                    fileVersion.PreparationStatus = PreparationStatus.LocalVersionIsNotAtCloud;
                }

                // The hash comparison runs last, so its result replaces whichever status the
                // branches above chose.
                if(!fileVersion.ContentHashesMatch)
                {
                    fileVersion.PreparationStatus = PreparationStatus.ContentHashesDoNotMatch;
                }
                else
                {
                    fileVersion.PreparationStatus = PreparationStatus.Success;
                }
            }

            return fileVersion;
        });
        return result;
    }

    public async Task<IServiceResponse<bool>> StartFileSynchronizationAsync(IServiceRequest<Interoperability.Domains.DataAccess.Model.File> request)
    {
        var result = await TryServiceResponseAsync(async () =>
        {
            // Measured until the log sequence is built at the end, where its stopped value becomes
            // the logged duration.
            var stopWatch = StopWatchHelper.StartNew();

            var fileVersionPreparationResult = await PrepareFileForSynchronizationAsync(request);

            // On a failed preparation, any message is appended to ContextData and the sync reports
            // false without touching versions.
            if(!fileVersionPreparationResult.IsSuccessful)
            {
                if(!string.IsNullOrWhiteSpace(fileVersionPreparationResult.Message))
                {
                    ContextData.AppendMessage($"PrepareFileForSynchronizationAsync error: {fileVersionPreparationResult.Message}");
                }
                return false;
            }

            var fileVersion = fileVersionPreparationResult.Data;

            // Read before EnsureActiveFileVersion runs, so the checks below see the version that
            // was active before this call.
            var activeFileVersion = _versionManagementService.GetActiveFileVersion(fileVersion.FileId);

            _versionManagementService.EnsureActiveFileVersion(fileVersion);

            if(fileVersion.NeedsToNotifyCloud)
            {
                var versionUpdateMessage = await _fileApiClient.NotifyFileVersionUpdatedAsync(fileVersion.ToUpdateMessage());

                if(versionUpdateMessage.IsSuccessful)
                {
                    var responseVersion = versionUpdateMessage.ToFileVersionInfo();

                    // Announced versions are marked Updated when the local version is at the cloud
                    // or unknown and the dates differ. They are marked NotUpdated when the local
                    // version is not at the cloud and is not newer. Otherwise the response status
                    // is left as it came.
                    if(fileVersion.IsLocalVersionAtCloud is null or true && fileVersion.ModificationDate != responseVersion.ModificationDate)
                    {
                        responseVersion.UpdateStatus = VersionUpdateStatus.Updated;
                    }
                    else if(fileVersion.IsLocalVersionAtCloud is false && fileVersion.ModificationDate <= responseVersion.ModificationDate)
                    {
                        responseVersion.UpdateStatus = VersionUpdateStatus.NotUpdated;
                    }

                    _versionManagementService.UpdateFileVersion(fileVersion, responseVersion);
                }
            }


            // Fragment upload needs both the NeedsToUpload flag and HasReachedUpload. Without
            // either, the whole upload block is skipped.
            if(fileVersion.NeedsToUpload && fileVersion.HasReachedUpload)
            {
                // This wait path is taken only when an earlier active version exists whose cloud
                // items may still be uploading.
                if(fileVersion.UploadHasToWait && activeFileVersion is not null)
                {
                    List<Guid> uploadingCloudItemsIds;

                    // Transfer ids already recorded on the active version are reused, so no second
                    // transfer request is issued for it.
                    if(activeFileVersion.CloudItemsAreUploading)
                    {
                        uploadingCloudItemsIds = activeFileVersion.CloudItemsUploadIds;
                    }
                    else
                    {
                        // Storage items are ordered by PartNumber before the transfer request is
                        // built.
                        var storageItems = activeFileVersion.CloudItems.Select(x => x.Item4).OrderBy(i => i.PartNumber);

                        var fileProperties = fileVersion.GetProperties();

                        var file = await _fileRepositoryFactory().GetAsync(fileVersion.FileId);

                        var uploadFileRequest = request.Reuse(new FileTransferRequest<FileIdVersionPair>(
                            storageItems, 
                            new FileIdVersionPair { FileId = fileVersion.FileId, Version = fileVersion.Version },
                            fileProperties,
                            GetFileTransferConfiguration(file.DeviceType)));

                        var uploadingCloudItems = await ProcessFileTransferRequestAsync(uploadFileRequest);

                        uploadingCloudItemsIds = uploadingCloudItems.Select(x => x.Id).ToList();

                        // Recording the ids and setting the uploading flag sends the next caller
                        // through the reuse branch above.
                        activeFileVersion.CloudItemsUploadIds = uploadingCloudItemsIds;
                        activeFileVersion.CloudItemsAreUploading = true;
                    }

                    var associableCloudItemIds = new List<Guid>();

                    // Aligns ChangeIds with the active version. Example: with no stored ChangeId
                    // and items carrying 7 and 9, the first item stores 7 on the active version
                    // and the second item is rewritten to 7.
                    foreach(var cloudItemTuple in fileVersion.CloudItems)
                    {
                        if(activeFileVersion.CloudItemsChangeId is null)
                        {
                            activeFileVersion.CloudItemsChangeId = cloudItemTuple.Item4.ChangeId;
                        }
                        else
                        {
                            cloudItemTuple.Item4.ChangeId = activeFileVersion.CloudItemsChangeId.Value;
                        }

                        associableCloudItemIds.Add(cloudItemTuple.Item4.Id);
                    }

                    var cloudItemTransferStatuses = await GetFileTransferStatusAsync(new ServiceRequest<FileTransferQuery>(new FileTransferQuery { TransferIds = uploadingCloudItemsIds }));

                    if(cloudItemTransferStatuses.IsSuccessful)
                    {
                        // Waiting happens only when statuses came back and IsChunkCollection is
                        // false for them.
                        if(cloudItemTransferStatuses.Data is not null && !cloudItemTransferStatuses.Data.IsChunkCollection())
                        {
                            // Mobile phone files listen on download events and others on
                            // synchronization events. The filter matches messages whose
                            // TransferIds contain the first status id, or Guid.Empty when there is
                            // none. The using declaration disposes the subscription when this
                            // block ends.
                            using var consumer = fileVersion.FileProperties.File.DeviceType == Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Enumerations.DeviceType.MobilePhone
                                ? _downloadEventConsumer.Subscribe(new UsesForBroadCast(new Observer[] { this }), fileVersion.FilePath, message => message.TransferIds.Contains(cloudItemTransferStatuses.Data.FirstOrDefault()?.Id ?? Guid.Empty))
                                : _synchronizationEventConsumer.Subscribe(new UsesForBroadCast(new Observer[] { this }), fileVersion.FilePath, message => message.TransferIds.Contains(cloudItemTransferStatuses.Data.FirstOrDefault()?.Id ?? Guid.Empty));

                            // Starts at zero with a maximum of one, so WaitAsync below blocks
                            // until a handler calls Release.
                            var semaphore = new SemaphoreSlim(0, 1);

                            // For Downloaded, the version info is updated in the background and
                            // the finally releases the waiter even if that update throws. Other
                            // statuses, except Downloading and Waiting, release at once.
                            void OnFileAssemblyNotificationReceived(DownloadMessage downloadMessage)
                            {
                                if(downloadMessage.Data.DownloadStatus is DownloadStatus.Downloaded)
                                {
                                    Task.Run(async () =>
                                    {
                                        try
                                        {
                                            await _versionManagementService.UpdateFileVersionInfoAsync(downloadMessage.Data.DownloadedCloudFile);
                                        }
                                        finally
                                        {
                                            semaphore.Release();
                                        }
                                    }).RunAndForget();
                                }
                                else if(downloadMessage.Data.DownloadStatus is not DownloadStatus.Downloading and not DownloadStatus.Waiting)
                                {
                                    semaphore.Release();
                                }
                            }

                            // The handler is attached before the status is read again. A
                            // notification that arrives between that read and WaitAsync still
                            // leaves a release count behind, so it is not missed.
                            consumer.EventReceived += OnFileAssemblyNotificationReceived;

                            var currentTransferStatuses = await GetFileTransferStatusAsync(new ServiceRequest<FileTransferQuery>(new FileTransferQuery { TransferIds = uploadingCloudItemsIds }));
                            var currentTransfer = currentTransferStatuses.Data?.FirstOrDefault();

                            // Blocks only when no transfer is found or it is still alive. A
                            // transfer already in a finished state skips the wait.
                            if(currentTransfer is null || _aliveFileTransferStatuses.Contains(currentTransfer.Status))
                            {
                                await semaphore.WaitAsync();
                            }

                            // Detaches before the subscription is disposed, so later events no
                            // longer reach this method's semaphore.
                            consumer.EventReceived -= OnFileAssemblyNotificationReceived;
                        }
                    }
                }

                foreach(var fragmentPair in fileVersion.CloudItems)
                {
                    // Each tuple gives a byte offset into the local file, a byte count, the upload
                    // position and the storage item that receives the fragment.
                    var (offset, size, position, storageItem) = fragmentPair;

                    try
                    {
                        // The file is reopened for each fragment and read from its offset.
                        // Example: offset 4096 with size 1024 reads bytes 4096 through 5119.
                        var fragmentBytes = new byte[size];

                        await using(var fragmentStream = System.IO.File.OpenRead(fileVersion.FilePath))
                        {
                            fragmentStream.Seek(offset, System.IO.SeekOrigin.Begin);
                            await fragmentStream.ReadAsync(fragmentBytes, 0, (int)size);
                        }

                        // Encryption is applied only when the storage item carries a vector, using
                        // that item's own key and vector.
                        if(storageItem.EncryptionVector != null)
                        {
                            fragmentBytes = EncryptionHelper.Encrypt(
                                fragmentBytes,
                                storageItem.EncryptionKey,
                                storageItem.EncryptionVector);
                        }

                        // The SHA-1 hash is computed over the bytes that are sent, which are the
                        // encrypted ones when encryption applied, limited by ToBuffer to
                        // storageItem.Size from offset 0.
                        var fragmentBuffer = fragmentBytes.ToBuffer(0, storageItem.Size);
                        var fragmentHash = FileHashing.GenerateSha1(fragmentBuffer);

                        // One semaphore per fragment. Because the loop waits on it, fragments are
                        // uploaded one at a time, in CloudItems order.
                        using var semaphore = new SemaphoreSlim(0, 1);

                        // Writes console progress. Example: Progress 0.5 prints 50.00%. A missing
                        // total prints as 1, and the fragment total prints -1 when ContextData has
                        // no active version.
                        void OnProgressChanged(ProgressChangedEventArgs e)
                        {
                            Console.WriteLine(
                                "\rProgress: {0:F2}% => ({1}/{2} bytes C:{3} T:{4})",
                                e.Progress * 100,
                                (e.CurrentValue ?? 0).ToHumanSize(),
                                (e.TotalValue ?? 1).ToHumanSize(),
                                ContextData.ActiveFileVersion?.CloudItems?.Count(x => x.Item4.UploadStatus is UploadStatus.Uploaded) ?? 0,
                                ContextData.ActiveFileVersion?.CloudItems?.Count() ?? -1);
                        }

                        // Checks the captured storageItem's status, not the event arguments, and
                        // releases once that status has left Uploading and Waiting.
                        void OnUploadStatusChanged(StatusChangedEventArgs<UploadStatusItem> e)
                        {
                            if(storageItem.UploadStatus is not (UploadStatus.Uploading or UploadStatus.Waiting))
                            {
                                semaphore.Release();
                            }
                        }

                        // Both handlers are attached before the upload call, so a status change
                        // during the call is observed.
                        SourceStream.PositionChanged += OnProgressChanged;

                        storageItem.UploadStatusViewModel.PropertyChanged += OnUploadStatusChanged;

                        await _fileApiClient.UploadFileFragmentAsync(
                            fragmentBytes,
                            position,
                            fragmentHash,
                            storageItem,
                            context: new BackBlazeFileContext
                            {
                                ProgressReporter = (BackBlazeProgressReporter)ContextData.BackBlazeProgressReporter
                            });

                        // Resumes only after OnUploadStatusChanged has seen the fragment leave
                        // Uploading and Waiting.
                        await semaphore.WaitAsync();

                        // Handlers are removed per fragment, so the next fragment's events do not
                        // reach this fragment's closures.
                        storageItem.UploadStatusViewModel.PropertyChanged -= OnUploadStatusChanged;
                        SourceStream.PositionChanged -= OnProgressChanged;
                    }
                    catch(Exception exception)
                    {
                        // Any read, encryption or upload exception records its message and ends
                        // the whole sync with false. Fragments after the failing one are not
                        // attempted.
                        ContextData.AppendMessage($"Fragment upload error: {exception.Message}");
                        return false;
                    }
                }

                // The active version is cleared once the fragment loop has run to its end.
                ContextData.ActiveFileVersion = null;

                // Completion is reported only when every fragment reached Uploaded. A fragment
                // whose upload threw has already ended the method above with false.
                if(fileVersion.CloudItems.All(item => item.Item4.UploadStatus is UploadStatus.Uploaded))
                {
                    // The assembly response is kept on ContextData.FileAssemblyCompleteMessage and
                    // is not inspected here.
                    var uploadCompleteMessage = await _fileApiClient.NotifyFileUploadCompleteAsync(fileVersion.ToUploadCompleteMessage());

                    ContextData.FileAssemblyCompleteMessage = uploadCompleteMessage;
                }
            }

            // Downloads start only when no version was active before this call, so a pending
            // active version suppresses the download.
            if(fileVersion.NeedsToDownload && activeFileVersion is null)
            {
                var storageItems = fileVersion.CloudItems
                    .Select(x => x.Item4)
                    .OrderBy(i => i.PartNumber);

                var fileProperties = fileVersion.GetProperties();

                var file = await _fileRepositoryFactory().GetAsync(fileVersion.FileId);

                var downloadFileRequest = request.Reuse(new FileTransferRequest<FileIdVersionPair>(
                    storageItems,
                    new FileIdVersionPair { FileId = fileVersion.FileId, Version = fileVersion.Version },
                    fileProperties,
                    GetFileTransferConfiguration(file.DeviceType)));

                // Reuses alive transfers for the file, or revived ones, before a new transfer is
                // requested from the API.
                var downloadingCloudItems = await ProcessFileTransferRequestAsync(downloadFileRequest);

                // Only Downloaded messages act, by updating version info in the background. Every
                // other status is ignored.
                void FileDownloadAction(DownloadMessage downloadMessage)
                {
                    if(downloadMessage.Data.DownloadStatus is DownloadStatus.Downloaded)
                    {
                        Task.Run(async () =>
                        {
                            await _versionManagementService.UpdateFileVersionInfoAsync(downloadMessage.Data.DownloadedCloudFile);
                        }).RunAndForget();
                    }
                }
                
                // The filter matches messages that carry the first transfer item's id, or
                // Guid.Empty when there are no items.
                _downloadEventConsumer.Subscribe(this, fileVersion.FilePath, message => message.TransferIds.Contains(downloadingCloudItems.FirstOrDefault()?.Id ?? Guid.Empty), FileDownloadAction);
            }

            // The same version number marks the earlier active version inactive. A higher number
            // makes this version the active one in ContextData. A lower number changes neither.
            if(activeFileVersion is not null)
            {
                if(fileVersion.Version == activeFileVersion.Version)
                {
                    activeFileVersion.IsInactive = true;
                }
                else if(fileVersion.Version > activeFileVersion.Version)
                {
                    ContextData.ActiveFileVersion = fileVersion;
                }
            }

            // Set here whatever status preparation chose, before the update status is worked out.
            fileVersion.PreparationStatus = PreparationStatus.Success;

            // Example: local at the cloud with 10:00 against a cloud date of 09:00 gives Updated.
            // Local not at the cloud with 08:00 against 09:00 gives NotUpdated. A missing cloud
            // date reached after both tests fail gives WillBeUpdated.
            if(fileVersion.IsLocalVersionAtCloud is null or true && fileVersion.ModificationDate is not null && fileVersion.ModificationDate != fileVersion.CloudFileInfo.ModificationDate)
            {
                fileVersion.UpdateStatus = VersionUpdateStatus.Updated;
            }
            else if(fileVersion.IsLocalVersionAtCloud is false && fileVersion.ModificationDate is not null && fileVersion.ModificationDate <= fileVersion.CloudFileInfo.ModificationDate)
            {
                fileVersion.UpdateStatus = VersionUpdateStatus.NotUpdated;
            }
            else if(fileVersion.CloudFileInfo.ModificationDate is null)
            {
                fileVersion.UpdateStatus = VersionUpdateStatus.WillBeUpdated;
            }

            // Persists the version with the flags and statuses set above.
            await _versionManagementService.UpdateFileVersionAsync(fileVersion);

            // The log falls back to a fresh random Guid string as the file name when no cloud file
            // info is present.
            var logSequence = new FileSystemLogSequence(new())
                .With.Duration(stopWatch.Stop())
                .With.File(fileVersion.FileId, fileVersion.CloudFileInfo?.FileName ?? Guid.NewGuid().ToString(), fileVersion.FilePath, fileVersion.FileProperties.File?.Location.Directory.FullName, fileVersion.FileProperties.File.DeviceType)
                .WithExtensions(fileVersion)
                .Build();

            LogSequence.Append(logSequence);

            return true;
        });

        return result;
    }
    #endregion       

    #region Utility Methods

    /// <summary>
    /// Registers the backup record first, with ChangeId 0 and the server, database and type of the
    /// backup file. Then it builds the local version and registers the backup file under the
    /// version's FileId. The cloud info is mapped onto the backup file entity before being
    /// returned.
    /// </summary>
    private async Task<(FileInfo, FileVersion)> EnsureDatabaseBackupFileAtCloud(Interoperability.Domains.DataAccess.Model.File file)
    {
        var databaseBackupItem = file.WorkingProcess;
        var databaseBackupFile = databaseBackupItem.DatabaseBackupFile;
        var databaseBackupFileVersion = databaseBackupItem.DatabaseBackupFileVersion;

        DatabaseBackupProperties databaseBackupProperties = new DatabaseBackupProperties
        {
            ChangeId = 0,
            Server = databaseBackupFile.Server,
            Database = databaseBackupFile.Database,
            Type = databaseBackupFile.Type
        };

        var databaseBackupResponse = await _databaseBackupApiClient.UploadBackupAsync(new DatabaseBackupData
        {
            Properties = databaseBackupProperties,
        });

        // A failed record registration becomes an exception carrying status 500, so neither the
        // local version nor the file upload is reached.
        if(!databaseBackupResponse.IsSuccessful)
        {
            throw new HttpRequestException("", null, HttpStatusCode.InternalServerError);
        }

        DatabaseBackupData databaseBackupData = databaseBackupResponse.ToDatabaseBackupData();

        // The working process is updated with the cloud's record data before the local version is
        // created.
        databaseBackupItem.UpdateWith(databaseBackupData);

        var localFileVersion = await CreateLocalFileVersion(file);

        // The name sent is the cloud file name when known, and otherwise the local file name taken
        // from the full path.
        var fileInfo = await _databaseBackupFileApiClient.UploadBackupFileAsync(new DatabaseBackupFileData
        {
            DatabaseBackupFileId = databaseBackupFileVersion.FileId,
            Properties = localFileVersion.FileProperties,
            Name = localFileVersion.CloudFileInfo?.FileName ?? System.IO.Path.GetFileName(file.Location.FullName),
        });

        Mapper.Default.Map(fileInfo.ToFileInfo(), databaseBackupFile);
        localFileVersion.CloudFileInfo = fileInfo.ToFileInfo();

        return (fileInfo.ToFileInfo(), localFileVersion);
    }

    private async Task<(FileInfo, FileVersion)> EnsureEmailBackupFileAtCloud(Interoperability.Domains.DataAccess.Model.File file)
    {
        // Copies the connection fields from the working process into a new profile, uploads it,
        // maps the response back onto the working process, and attaches the local file as a single
        // pack.
        var emailBackupItem = file.WorkingProcess;

        var instanceToBeCreated = new EmailBackupProfile
        {
            Email = emailBackupItem.Email,
            Password = emailBackupItem.Password,
            Host = emailBackupItem.Host,
            Port = emailBackupItem.Port,
            OutlookState = emailBackupItem.OutlookState,
            IsPortSafe = emailBackupItem.IsPortSafe
        };

        #region EmailBackupProfile

        var emailBackupProfile = await _emailBackupApiClient.UploadBackupAsync(instanceToBeCreated);

        #endregion

        var localFileVersion = await CreateLocalFileVersion(file);

        Mapper.Default.Map(emailBackupProfile, emailBackupItem);


        var pack = new DataPack<byte[]>();
        pack.Id = "1";
        // The whole file is read into memory as one fragment, with the version's properties as
        // metadata.
        pack.Fragment = System.IO.File.ReadAllBytes(localFileVersion.FilePath);
        pack.MetaData = localFileVersion.FileProperties;

        emailBackupProfile.AppendPack(pack);

        return (emailBackupProfile.ToFileInfo(), localFileVersion);
    }

    private async Task<(FileInfo, FileVersion)> EnsureBackupFileAtCloud(Interoperability.Domains.DataAccess.Model.File file)
    {
        // The entity is mapped into a FileInfo, put at the cloud, and then read back through
        // GetCloudFileAsync. A failed read-back yields null Data, which makes preparation skip its
        // flag logic.
        var instanceToBeCreated = Mapper.Default.Map<FileInfo>(file);
        await _fileApiClient.PutFileInstanceAsync(instanceToBeCreated);

        var localFileVersion = await CreateLocalFileVersion(file);

        var fileInfo = await GetCloudFileAsync(new ServiceRequest<Interoperability.Domains.DataAccess.Model.File>(file));

        return (fileInfo.Data, localFileVersion);
    }

    private async Task<FileVersion> CreateLocalFileVersion(Interoperability.Domains.DataAccess.Model.File file)
    {
        // The version is keyed by the file's full path, and the same path is attached to
        // ContextData.
        var fileVersion = await _versionManagementService.GetVersionAsync(file.Location.FullName);

        ContextData.AttachFileVersion(file.Location.FullName);

        // Copies the entity's ChangeId onto the version's file properties so that both carry the
        // same value.
        fileVersion.FileProperties.File.ChangeId = file.ChangeId;

        return fileVersion;
    }

    public async Task<IServiceResponse<IEnumerable<FileTransferItem>>> StartFileTransferAsync(IServiceRequest<FileTransferRequest<FileIdVersionPair>> request)
    {
        var result = await TryServiceResponseAsync(async () =>
        {
            // The configurator creates options when they are missing and fills them with the
            // request's file properties and configuration for each initialized item.
            var fileTransferItems = await ProcessFileTransferRequestAsync(request.Data, info =>
            {
                info.FileTransferItemOptions ??= new FileTransferItemOptions();
                info.FileTransferItemOptions.FileProperties = request.Data.FileProperties;
                info.FileTransferItemOptions.Configuration = request.Data.Configuration;
            });

            return fileTransferItems.ToList();
        }, null, null, true);
        return result;
    }

    public async Task<IServiceResponse<IEnumerable<FileTransferItem>>> CancelFileTransfersAsync(IServiceRequest<FileTransferRequest<long>> request)
    {
        var result = await TryServiceResponseAsync(async () =>
        {
            // Queries transfers by user and file properties, then builds storage items from the
            // requested ids.
            var transferQueryRequest = new FileTransferQuery
            {
                UserId = request.Data.UserId,
                FileProperties = request.Data.FileProperties
            };

            var queryResult = await GetFileTransferStatusAsync(request.Reuse(transferQueryRequest));

            var transferRequestItems = request.Data.ItemIds
                .Select(itemId => new StorageItem<long> { Id = itemId });

            var fileTransferRequest = new FileTransferRequest<StorageItem<long>>(
                transferRequestItems,
                request.Data.IndexingOptions,
                request.Data.FileProperties,
                request.Data.Configuration);

            // Each initialized item's options receive a new CancellationTokenSource.
            var fileTransferItems = await ProcessFileTransferRequestAsync(fileTransferRequest, info =>
            {
                info.CancellationTokenSource = new CancellationTokenSource();
            });

            return fileTransferItems.ToList();
        });
        return result;
    }

    public async Task<IServiceResponse<IEnumerable<FileTransferItem>>> GetFileTransferStatusAsync(IServiceRequest<FileTransferQuery> request)
    {
        var result = await TryServiceResponseAsync(async () =>
        {
            var serviceResponse = await _fileApiClient.GetFileTransferStatusAsync(request.Data);

            if(serviceResponse.IsSuccessful)
            {
                // Items are initialized in batches of 100. For example, 250 items are processed as
                // 100, 100 and 50, and a missing list gives no batches.
                var chunks = serviceResponse.Data?
                    .Chunk(100).AsEnumerable() ?? Enumerable.Empty<FileTransferItem[]>();

                foreach(var chunk in chunks)
                {
                    await InitializeFileTransferItemsAsync(chunk);
                }
            }

            // Returns null when the API gave no data, even though the call succeeded.
            return serviceResponse.Data?.ToList();
        });
        return result;
    }

    public async Task<IServiceResponse<bool>> DeleteFileAsync(IServiceRequest<DeleteRequestData<Interoperability.Domains.DataAccess.Model.File>> request)
    {
        var result = await TryServiceResponseAsync(async () => true);
        return result;
    }
    #endregion

    #region Extended Services

    private async Task<IEnumerable<FileTransferItem>> ProcessFileTransferRequestAsync(
        FileTransferRequest<FileIdVersionPair> fileTransferRequest,
        Action<FileTransferItemInformationOptions> configurator = null)
    {
        // First returns transfers for the file that are still alive, so a second transfer is not
        // started for it.
        var aliveFileTransferItems = await GetAliveFileTransferItems(
            fileTransferRequest.FileInstance.FileId,
            sourcePath: null,
            configurator: configurator);

        if(aliveFileTransferItems.Any())
        {
            return aliveFileTransferItems;
        }

        var notAliveFileTransferItems = await GetNotAliveFileTransferItems(
            fileTransferRequest.FileInstance.FileId,
            sourcePath: null,
            configurator: configurator);

        // Finished transfers are initialized in batches of 100 and the alive query runs again,
        // which can return them once the repository holds them.
        if(notAliveFileTransferItems is not null && notAliveFileTransferItems.Any())
        {
            foreach(var itemBatch in notAliveFileTransferItems.Chunk(100))
            {
                await InitializeFileTransferItemsAsync(itemBatch, configurator);
            }

            aliveFileTransferItems = await GetAliveFileTransferItems(
                fileTransferRequest.FileInstance.FileId,
                sourcePath: null,
                configurator: configurator);

            if(aliveFileTransferItems.Any())
            {
                return aliveFileTransferItems;
            }
        }

        // Reached only when nothing alive was found. A non-null response message makes the result
        // null instead of the response data.
        var fileTransferResponse = await _fileApiClient.StartFileTransferAsync(fileTransferRequest);

        if(fileTransferResponse.Message is not null)
        {
            return null;
        }

        return fileTransferResponse.Data;
    }

    private async Task InitializeFileTransferItemAsync(FileTransferItem fileTransferItem, Action<FileTransferItemInformationOptions> configurator = null)
    {
        // Wraps the single item in a one-element array and passes it to the batch initializer.
        await InitializeFileTransferItemsAsync(new FileTransferItem[] { fileTransferItem }, configurator);
    }

    private async Task InitializeFileTransferItemsAsync(IEnumerable<FileTransferItem> fileTransferItems, Action<FileTransferItemInformationOptions> configurator = null)
    {
        if(fileTransferItems is not null)
        {
            foreach(var fileTransferItem in fileTransferItems)
            {
                // Matches a local file to the transfer item by provision CloudId and FileBucketId.
                Expression<Func<Interoperability.Domains.DataAccess.Model.File, bool>> predicate =
                    file =>
                        file.ProvisionItem.CloudId == fileTransferItem.Provision.CloudId &&
                        file.ProvisionItem.FileBucketId == fileTransferItem.Provision.FileBucketId;

                // Builds per-file options with the file exception processor and applies the
                // caller's configurator, if any.
                Func<Interoperability.Domains.DataAccess.Model.File, FileTransferItemInformation> selector = file =>
                {
                    var info = new FileTransferItemInformationOptions(
                        file,
                        _fileExceptionProcessor);

                    configurator?.Invoke(info);
                    return info;
                };

                Expression<Func<Interoperability.Domains.DataAccess.Model.File, FileTransferItem>> projector = fileTransferItem
                    .ToFileProjection(selector);

                Interoperability.Domains.DataAccess.Model.File file;

                if(fileTransferItem.Version is not 0)
                {
                    // A non-zero version is fetched from the version API and converted. A local
                    // file that matches the predicate lends its Id, and SingleOrDefault throws
                    // when more than one file matches.
                    var fileVersion = await _fileVersionApiClient.GetFileVersionAsync(fileTransferItem.Id, fileTransferItem.Version);

                    file = fileVersion!.ToFile();

                    var existingFile = (await _fileRepositoryFactory().GetAsync(predicate))?.SingleOrDefault();

                    if(existingFile is not null)
                    {
                        file.Id = existingFile.Id;
                    }
                }
                else
                {
                    // Version 0 asks the file API to create the file from the transfer item's id.
                    var createdFile = await _fileApiClient.CreateFileAsync(fileTransferItem.Id);
                    file = createdFile.ToFile();
                }

                // The add is driven by the predicate and the projector built from the transfer
                // item.
                var result = await _fileRepositoryFactory().AddAsync(predicate, projector);

                // On a result, the item takes the local Id, Information and root path, and a log
                // entry for the item is appended.
                if(result is not null)
                {
                    fileTransferItem.Id = result.Id;
                    fileTransferItem.Information = result.Information;
                    fileTransferItem.RootPath = result.Location.FullName;
                    LogSequence.Append(new FileSystemLogSequence(new List<FileSystemLog>())
                        .WithExtensions(fileTransferItem).Build());
                }
            }
        }
    }

    private async Task<IEnumerable<FileTransferItem>> GetAliveFileTransferItems(long fileId, string sourcePath, string destinationPath = null, Action<FileTransferItemInformationOptions> configurator = null)
    {
        // Filters existing transfers to alive statuses and materializes the list, so the Any
        // checks by callers do not query again.
        return (await GetExistingFileTransferItems(fileId, sourcePath, destinationPath, configurator))
            .Where(transferItem => _aliveFileTransferStatuses.Contains(transferItem.Status))
            .ToList();
    }

    private async Task<IEnumerable<FileTransferItem>> GetNotAliveFileTransferItems(long fileId, string sourcePath, string destinationPath = null, Action<FileTransferItemInformationOptions> configurator = null)
    {
        // Left as a deferred Where, so each enumeration by the caller, such as Any followed by
        // Chunk, runs the filter again.
        return (await GetExistingFileTransferItems(fileId, sourcePath, destinationPath, configurator))
            .Where(transferItem => !_aliveFileTransferStatuses.Contains(transferItem.Status));
    }
    #endregion
}
