using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Status;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;

namespace Sytetor.Backup.Desktop.FileSystem.Service;

public partial class FileSystemCloudService : ServiceBase<IFileSystemContext>, IFileSystemCloudService,
    IExceptionProcessor<EmailBackupProfile>
{
    private readonly IDataEntityRepository<File, long> _fileRepository;
    private readonly Func<IDataEntityRepository<File, long>> _fileRepositoryFactory;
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
    private readonly IExceptionProcessor<File> _fileExceptionProcessor;
    /// <summary>
    /// Shared in-memory transfer queue, and insertions and removals are made under _transferLock.
    /// </summary>
    private readonly List<FileTransferItem> _fileTransferItems;
    private readonly object _transferLock;

    private readonly FileTransferStatus[] _finishedFileTransferStatuses =
    {
        FileTransferStatus.Waiting, FileTransferStatus.InProgress, FileTransferStatus.Ready,
        FileTransferStatus.Paused, FileTransferStatus.Canceled, FileTransferStatus.Failed,
    };

    /// <summary>
    /// Items in any other status count as not alive and may be reused or finished by
    /// ProcessFileTransferRequestAsync.
    /// </summary>
    private readonly FileTransferStatus[] _aliveFileTransferStatuses =
    {
        FileTransferStatus.Waiting, FileTransferStatus.InProgress, FileTransferStatus.Paused,
    };

    private readonly CloudStatus[] _activeFileStatuses =
    {
        CloudStatus.Active, CloudStatus.DeletionScheduled, CloudStatus.DeletionPending,
    };

    public async Task<IServiceResponse<FileInfo>> GetCloudFileAsync(IServiceRequest<File> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var (file, _) = request.DestructureData();

            var cloudResponse = await _fileApiClient.GetAsync(file.CloudId);
            var fileInfo = cloudResponse.Data.ThrowOnApiError(cloudResponse);

            return fileInfo;
        });
    }

    /// <summary>
    /// Loads the local file by id and looks it up in the cloud by its cloud id.
    /// </summary>
    public async Task<IServiceResponse<FileInfo>> GetCloudFileAsync(IServiceRequest<long> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var file = await _fileRepository.GetAsync(request.Data);

            return await GetCloudFileAsync(request.Reuse(file));
        });
    }

    /// <summary>
    /// Only the source id of the set is used, and versions are read from the cloud by the file's
    /// cloud id.
    /// </summary>
    public async Task<IServiceResponse<IEnumerable<FileVersionInfo>>> GetFileVersionsAsync(
        IServiceRequest<DomainItemSet<long>> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var (data, _) = request.DestructureData();
            var (sourceId, _) = data;

            var file = await _fileRepository.GetAsync(sourceId, File.RelationFileVersions);
            var cloudResponse = await _fileVersionApiClient.GetFileVersionsAsync(file.CloudId);
            var versionInfos = cloudResponse.Data.ThrowOnApiError(cloudResponse);

            return versionInfos;
        });
    }

    /// <summary>
    /// Returns null when the version lookup yields no data.
    /// </summary>
    public async Task<IServiceResponse<IEnumerable<FileVersionInfo>>> GetDownloadableFileVersionsAsync(
        IServiceRequest<DomainItemSet<long>> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var versions = (await GetFileVersionsAsync(request)).Data;
            return versions?.Where(version => version.StatusId == 2);
        });
    }

    /// <summary>
    /// Database backups also create a database backup record, which needs the cloud file id and
    /// version id, so the file must be registered first.
    /// </summary>
    public async Task<IServiceResponse<FileVersion>> PrepareFileForSynchronizationAsync(IServiceRequest<File> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var (file, _) = request.DestructureData();

            if (file.Type == FileType.DatabaseBackupFile)
            {
                // The timestamp is taken before any cloud call, so it marks when preparation
                // began.
                var timestamp = DateTime.Now;
                var (fileInfo, latestVersion) = await EnsureDatabaseBackupFileAtCloud(file);
                var databaseDetails = file.DatabaseBackup;
                var databaseBackupInfo = new DatabaseBackupRequest
                {
                    TimeStamp = timestamp,
                    FileId = fileInfo.Id,
                    VersionNumber = latestVersion.VersionId,
                    Content = new DatabaseBackupContent
                    {
                        DatabaseFile = file.ExternalRelatedFile,
                        DatabaseLog = null,
                        ServerInfo = file.Server.Info
                    },
                    BackupConfig = databaseDetails.BackupConfig,
                    SelectedDataDomains = databaseDetails.DataDomains.Select(dataDomain =>
                        dataDomain.Name).ToList()
                };

                await _databaseBackupApiClient.CreateDatabaseBackupAsync(databaseBackupInfo);
                return latestVersion;
            }
            else if (file.Type == FileType.EmailBackupFile)
            {
                var (_, latestVersion) = await EnsureEmailBackupFileAtCloud(file);
                return latestVersion;
            }
            else
            {
                var (_, latestVersion) = await EnsureBackupFileAtCloud(file);
                return latestVersion;
            }
        });
    }

    /// <summary>
    /// Always returns false, and the outcome is reported through posted events. An already
    /// synchronized file posts Checked without calling the cloud. A file known in the cloud goes
    /// through a transfer request for its latest version. Any other file is searched for by path.
    /// </summary>
    public async Task<IServiceResponse<bool>> StartFileSynchronizationAsync(IServiceRequest<File> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var fileTransferRequest = new FileTransferRequest<FileIdVersionPair>
            {
                Data = new(),
                Message = "TransferRequest",
                Name = "TransferRequest",
                Path = "FileSystemCloudService TransferRequest",
            };
            var file = request.Data;

            if (file.Synchronized)
            {
                _synchronizationEventConsumer.Post(new()
                {
                    Body = new()
                    {
                        ClientId = file.ClientId,
                        CloudId = file.CloudId,
                        IsOkay = true
                    },
                    Message = "Check",
                    Path = DispatchEventPaths.SynchronizationEventChecked,
                    Source = this
                });

                return false;
            }
            
            var cloudIoResponse = await _fileApiClient.GetAsync(file.CloudId);
            var fileInfo = cloudIoResponse.Data.ThrowOnApiError(cloudIoResponse);
            // A positive cloud id means the cloud holds this file, and any other id sends the file
            // to the path search.
            var isSynchronized = fileInfo.Id > 0;
            
            if (isSynchronized)
            {
                fileTransferRequest.Data.FileId = fileInfo.Id;
                fileTransferRequest.Data.VersionId = fileInfo.LatestVersionNumber;
                var fileTransferItems = (await ProcessFileTransferRequestAsync(fileTransferRequest)).ToArray();
                // The empty placeholder avoids a null item when no transfer items are returned,
                // and isFileTransferAvailable then keeps containsFileTransferItem false.
                var fileTransferItem = fileTransferItems.FirstOrDefault() ?? new FileTransferItem();
                var isFileTransferAvailable = fileTransferItems.Length != 0;
                var containsFileTransferItem = isFileTransferAvailable && fileTransferItem.FileId == file.ClientId;

                // A matching item that is not complete announces the file as transferred. A
                // matching complete item posts no event.
                if (containsFileTransferItem && IsNotCompleteFileTransferItem(fileTransferItem))
                {
                    _downloadEventConsumer.Post(new()
                    {
                        Body = new()
                        {
                            File = file,
                            IsNewFile = true
                        },
                        Message = "Transferred",
                        Path = DispatchEventPaths.SynchronizationEventFileTransferred,
                        Source = this
                    });
                }
                else if (containsFileTransferItem is false)
                {
                    _synchronizationEventConsumer.Post(new()
                    {
                        Body = new()
                        {
                            ClientId = file.ClientId,
                            CloudId = file.CloudId,
                            IsOkay = true
                        },
                        Message = "Checked",
                        Path = DispatchEventPaths.SynchronizationEventChecked,
                        Source = this
                    });
                }
            }
            else
            {
                // The message stays empty when no cloud file is found. The finally block posts the
                // event in every case, so if the fallback search throws too, the event goes out
                // with an empty path before the exception propagates.
                var (message, path) = (string.Empty, string.Empty);
                var version = file.GetLatestFileVersion();

                try
                {
                    // The version-specific search is tried first, and any exception from it falls
                    // back to a search by file name alone.
                    var cloudFile = await _fileUploadService.FindCloudFileByPathAsync(versionTraceable: true,
                        FileVersionPattern.RegexFunc(file.Physicalpath, file.Fileextension, version.VersionId));

                    if (cloudFile != null)
                    {
                        version.CloudLink = cloudFile.SelfLink;
                        message = "Version";
                    }

                    path = DispatchEventPaths.SynchronizationEventVersioned;
                }
                catch (Exception)
                {
                    var cloudFile = await _fileUploadService.FindCloudFileByPathAsync(versionTraceable: false,
                        FileNamePattern.RegexFunc(file.Physicalpath));

                    if (cloudFile != null)
                    {
                        version.CloudLink = cloudFile.SelfLink;
                        message = "Checkout";
                    }

                    path = DispatchEventPaths.SynchronizationEventCheckedOut;
                }
                finally
                {
                    _synchronizationEventConsumer.Post(new()
                    {
                        Body = new()
                        {
                            ClientId = file.ClientId,
                            CloudId = file.CloudId,
                            VersionId = version.VersionId,
                            VersionLink = version.CloudLink,
                            IsOkay = true
                        },
                        Message = message,
                        Path = path,
                        Source = this
                    });
                }
            }
            
            return false;
        });
    }

    /// <summary>
    /// Throws ArgumentException when the file has no database backup or no backup files. Exactly
    /// one backup file with format id 3 is registered directly. With none or several, the database
    /// file itself is fetched and registered.
    /// </summary>
    private async Task<(FileInfo FileInfo, FileVersion LatestVersion)> EnsureDatabaseBackupFileAtCloud(File file)
    {
        var databaseBackupFiles = file.DatabaseBackup?.BackupFiles ?? throw new ArgumentException("File");
        var cloudFormatFiles = databaseBackupFiles.Where(f => f.FileFormatId == 3).ToList();
        FileVersion latestVersion;
        FileInfo fileInfo;

        if (cloudFormatFiles.Count == 1)
        {
            var (info, version) = await EnsureBackupFileAtCloud(cloudFormatFiles.First());
            latestVersion = version;
            fileInfo = info;
        }
        else
        {
            var databaseFile = await _fileUploadService.GetFileByIdAsync(file.DatabaseBackup.DatabaseFileid)
                            ?? throw new ArgumentException("File");
            var (info, version) = await EnsureBackupFileAtCloud(databaseFile);
            latestVersion = version;
            fileInfo = info;

            // All() is true on an empty child list, so the extra database backup file record is
            // created only when some child has a non-positive cloud id.
            if (file.Childs.All(x => x.CloudId > 0) == false)
            {
                var databaseFileRequest = new CreateDatabaseBackupFileRequest
                {
                    BackupPath = (await CreateLocalFileVersion(databaseFile)).Path,
                    DatabaseId = fileInfo.Id
                };
                await _databaseBackupFileApiClient.CreateAsync(databaseFileRequest);
            }
        }

        return (fileInfo, latestVersion);
    }

    /// <summary>
    /// Throws ArgumentException when the file has no email backup or no email backup file.
    /// </summary>
    private async Task<(FileInfo FileInfo, FileVersion LatestVersion)> EnsureEmailBackupFileAtCloud(File file)
    {
        var emailBackupFile = file.EmailBackup?.EmailBackupFile ?? throw new ArgumentException("File");
        var emailCloudFormatFiles = new List<File>() { emailBackupFile };
        FileVersion latestVersion;
        FileInfo fileInfo;

        if (emailCloudFormatFiles.Count == 1)
        {
            var (info, version) = await EnsureBackupFileAtCloud(emailCloudFormatFiles.First());
            latestVersion = version;
            fileInfo = info;
        }
        else
        {
            throw new ArgumentException("File");
        }

        return (fileInfo, latestVersion);
    }

    /// <summary>
    /// Registers the file in the cloud and returns its cloud info together with the version to
    /// record locally.
    /// </summary>
    private async Task<(FileInfo FileInfo, FileVersion LatestVersion)> EnsureBackupFileAtCloud(File file)
    {
        FileVersion version;
        var createFileResponse = await _fileApiClient.CreateAsync(file);
        var fileInfo = createFileResponse.Data.ThrowOnApiError(createFileResponse);

        // When creation yields the InvalidResponse value, the cloud entry is described from the
        // local record, and no cloud version is created.
        if (fileInfo == ApiClientResponseExtensions.InvalidResponse)
        {
            fileInfo.Id = file.CloudId;
            fileInfo.Name = file.SystemName;
            fileInfo.Description = file.Description;
            fileInfo.DateCreated = file.CreatedDate;
            fileInfo.DateUpdated = file.ModifiedDate;
            var newFileVersion = await CreateLocalFileVersion(file);
            // Version id, status, link and path come from the latest local version. Date, size,
            // hash, deletion flag and Id come from the newly prepared version.
            version = new FileVersion
            {
                VersionId = file.GetLatestFileVersion().VersionId,
                StatusId = file.GetLatestFileVersion().StatusId,
                CloudLink = file.GetLatestFileVersion().CloudLink,
                Path = file.GetLatestFileVersion().Path,
                Fileid = file.ClientId,
                Createdate = newFileVersion.Createdate,
                Size = newFileVersion.Size,
                Versionhash = newFileVersion.Versionhash,
                IsDeleted = newFileVersion.IsDeleted,
                Id = newFileVersion.Id,
            };
        }
        else
        {
            var createVersionResponse = await _fileVersionApiClient.CreateNewFileVersionAsync(new()
            {
                Status = file.GetLatestFileVersion().StatusId == FileVersion.StatusAvailable
                    ? FileVersionUploadStatus.Active
                    : FileVersionUploadStatus.NoUpload,
                LocalPath = file.GetLatestFileVersion().Path,
                ParentId = file.CloudId
            });
            var versionInfo = createVersionResponse.Data.ThrowOnApiError(createVersionResponse);

            version = new FileVersion
            {
                VersionId = versionInfo.Id,
                StatusId = versionInfo.StatusId,
                CloudLink = versionInfo.Uri,
                Fileid = file.ClientId,
                Path = file.GetLatestFileVersion().Path,
                Createdate = versionInfo.DateCreation,
                Size = versionInfo.Size,
                Versionhash = versionInfo.Hash
            };
        }

        return (fileInfo, version);
    }

    /// <summary>
    /// Inserts a new version when version management allows one, and otherwise updates the existing
    /// one. A new version is marked StatusUnavailable and an existing one StatusAvailable.
    /// </summary>
    private async Task<FileVersion> CreateLocalFileVersion(File file)
    {
        const int newStatus = FileVersion.StatusUnavailable;
        const int existingStatus = FileVersion.StatusAvailable;
        var operationOnFile = await _versionManagementService.CanCreateNewVersionAsync(file.Synchronized)
            ? new DomainOperation<File> { Data = file, Type = DomainOperationType.Insert }
            : new DomainOperation<File> { Data = file, Type = DomainOperationType.Update };
        var operationResult = await _versionManagementService.PrepareVersionAsync(operationOnFile);
        var (version, isNewVersion) = operationResult.Data;
        version.StatusId = isNewVersion ? newStatus : existingStatus;

        return version;
    }

    /// <summary>
    /// Handles a single file id and version pair. A pair whose version is not found locally is
    /// skipped, so the result can be empty. Downloads start concurrently.
    /// </summary>
    public async Task<IServiceResponse<IEnumerable<FileTransferItem>>> StartFileTransferAsync(
        IServiceRequest<FileTransferRequest<FileIdVersionPair>> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var fileIdVersionPairs = new[] { request.Data.Data };
            var fileVersionTapers = new List<(File File, FileVersion FileVersion)>();

            foreach (var (fileId, versionId) in fileIdVersionPairs)
            {
                var file = await _fileRepository.GetAsync(fileId, File.RelationFileVersions);
                var fileVersion = file.FileVersions.FirstOrDefault(version => version.VersionId.Equals(versionId));

                if (fileVersion is not null)
                {
                    fileVersionTapers.Add((file, fileVersion));
                }
            }

            var results = request.Data.Configurator is null
                ? await Task.WhenAll(fileVersionTapers.Select(async taper =>
                    await _fileUploadService.StartFileDownloadAsync(taper.File, taper.FileVersion)))
                : await Task.WhenAll(fileVersionTapers.Select(async taper =>
                    await _fileUploadService.StartFileDownloadAsync(taper.File, taper.FileVersion,
                        request.Data.Configurator)));
            var items = results.Select(response => response.Data);

            return items.ToList();
        }, null, null, true);
    }

    /// <summary>
    /// Only items in Waiting, InProgress, Paused, Failed or Ready are canceled, and Distinct drops
    /// items found twice. Returns the items that were asked to cancel.
    /// </summary>
    public async Task<IServiceResponse<IEnumerable<FileTransferItem>>> CancelFileTransfersAsync(
        IServiceRequest<FileTransferRequest<long>> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var fileIds = new[] { request.Data.Data };
            var fileTransferStatuses = new[]
            {
                FileTransferStatus.Waiting, FileTransferStatus.InProgress, FileTransferStatus.Paused,
                FileTransferStatus.Failed, FileTransferStatus.Ready,
            };
            var items = (from fileId in fileIds
                from item in GetExistingFileTransferItems(fileId, request.Data.Source)
                where fileTransferStatuses.Contains(item.Status)
                select item).Distinct().ToList();
            var taskOperations = from item in items
                let taskOperation = _fileUploadService.CancelFileDownloadAsync(item)
                select taskOperation;
            // ToList starts every cancellation before the await, so they run concurrently.
            var tasks = taskOperations.ToList();

            await Task.WhenAll(tasks);

            return items;
        });
    }

    /// <summary>
    /// Without file ids, items are found by source and destination, and a null result becomes
    /// empty. With ids, only those files' items are returned.
    /// </summary>
    public async Task<IServiceResponse<IEnumerable<FileTransferItem>>> GetFileTransferStatusAsync(
        IServiceRequest<FileTransferQuery> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var (data, _) = request;
            long[]? fileIds = data.Data;
            var items = new List<FileTransferItem>();

            items.AddRange(fileIds is null
                ? FindExistingFileTransferItems(source: data.Source, destination: data.Destination) ??
                  Enumerable.Empty<FileTransferItem>()
                : GetExistingFileTransferItems(fileIds, source: data.Source, destination: data.Destination));

            return items;
        });
    }

    /// <summary>
    /// Deletes the cloud file, unless the requester is known, the file could be locked, and other
    /// clients hold enough locks on it.
    /// </summary>
    public async Task<IServiceResponse<bool>> DeleteFileAsync(IServiceRequest<DeleteRequestData<File>> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var (deleteRequestData, _) = request.DestructureData();

            if (deleteRequestData.HasRequesterClientId && deleteRequestData.Data.FileCouldBeLocked)
            {
                const int threshold = 2;
                const string query = "fileid = ? and clientid <> ?";
                var otherLocks = await _fileUploadService.GetFileLocksAsync(
                    query, deleteRequestData.Data.CloudId, deleteRequestData.ClientId);

                // Two or more locks held by other clients refuse the deletion and return false. A
                // single foreign lock does not block it, so one lock deletes and two locks refuse.
                if (otherLocks.Count >= threshold)
                {
                    return false;
                }
            }

            var fileResponse = await _fileApiClient.DeleteAsync(deleteRequestData.Data.CloudId);

            return fileResponse.Data.ThrowOnApiError(fileResponse);
        });
    }

    /// <summary>
    /// Builds or reuses download transfer items for one file. Candidates for reuse are existing
    /// items that are not alive, have a download URI, and belong to the latest available cloud
    /// version. Assumes at least one cloud version has StatusAvailable.
    /// </summary>
    private async Task<IEnumerable<FileTransferItem>> ProcessFileTransferRequestAsync(
        FileTransferRequest<FileIdVersionPair> fileTransferRequest,
        Action<FileTransferItemInformationOptions>? configurator = null)
    {
        var (fileId, versionId) = fileTransferRequest.Data;
        var (originPath, destinationPath, path, message, name) = fileTransferRequest;
        var systemPath = System.IO.Path.Combine(RuntimeDevice.DataDrive.Root,
            ApplicationDirectoryInformation.BaseApplicationDataFileSystemDirectoryName);
        var allVersions = await _fileApiClient.GetVersionsAsync(fileId);
        var availableVersions = allVersions.Data.ThrowOnApiError(allVersions)!;
        // The latest version is the one with the highest VersionId among versions with
        // StatusAvailable, for example 7 out of available versions 3, 5 and 7.
        var latestVersion = availableVersions
            .Where(version => version.StatusId == FileVersion.StatusAvailable).MaxBy(version => version.VersionId)!;
        var fileTransferItems = (await GetNotAliveFileTransferItems(fileId, originPath, destinationPath, configurator))
            .Where(transferItem => transferItem.DownloadUri is not null)
            .Where(transferItem => transferItem.FileVersionId.Equals(latestVersion.Id))
            .ToList();
        // The new item is queued at a one-based position after the current queue, so with three
        // items queued it gets position 4. Its local source is named after the file id under the
        // data drive's application directory. The requested versionId must be among the returned
        // versions, because FileSize is read from that match.
        var fileTransferItem = new FileTransferItem
        {
            FileId = fileId,
            QueuePosition = _fileTransferItems.Count + 1,
            Status = FileTransferStatus.Waiting,
            FileVersionId = versionId,
            FileVersionState = FileVersion.StatusAvailable,
            FileName = fileId.ToString(),
            FileLocalSource = System.IO.Path.Combine(systemPath, fileId.ToString()),
            FileExtension = ".bin",
            FileSize = availableVersions.FirstOrDefault(available => available.Id.Equals(versionId))!.Size,
            DownloadUri = new(latestVersion.Uri),
            ResumeUri = null,
            RemainingTime = null,
            IsSelected = false,
        };
        
        var hasCancelingFileTransferItems = fileTransferItems.Any(transferItem =>
            transferItem.Status is FileTransferStatus.Cancel or FileTransferStatus.Canceling);
        // If any candidate is being canceled, the new item is stopped and returned alone, and it
        // is never added to the queue.
        if (hasCancelingFileTransferItems)
        {
            await _fileUploadService.StopFileDownloadAsync(fileTransferItem);
            return new FileTransferItem[] { fileTransferItem };
        }
        
        var handledTransferItems = new List<FileTransferItem>();
        if (fileTransferItems.Any())
        {
            // If any candidate has already completed, every candidate is finished up. Otherwise
            // every candidate is restarted, and the new item is discarded in both cases.
            if (fileTransferItems.Any(HasCompletedFileTransferItem))
            {
                handledTransferItems.AddRange(fileTransferItems);
                await _fileUploadService.FinishUpFileDownloadsAsync(handledTransferItems);
            }
            else
            {
                handledTransferItems.AddRange(await _fileUploadService.StartFileDownloadAsync(fileTransferItems));
            }
            
            return handledTransferItems;
        }
        
        // Only a positive requested version id can fail this check, since the state and download
        // URI are set just above.
        if (fileTransferItem.FileVersionId > 0 && fileTransferItem.FileVersionState ==
            FileVersion.StatusAvailable && fileTransferItem.DownloadUri is not null)
        {
            await InitializeFileTransferItemAsync(fileTransferItem, configurator);
            // InitializeFileTransferItemAsync appends the item at the end of the queue, so Last()
            // returns it.
            handledTransferItems.Add(_fileTransferItems.Last());
        }
        else
        {
            var message1 = $"{nameof(FileTransferItem.FileVersionId)} or " +
                           $"{nameof(FileTransferItem.DownloadUri)} or " +
                           $"{nameof(FileTransferItem.FileVersionState)} produced an invalid value.";
            var innerException = new FileTransferItemException(fileTransferItem, message1);
            var message2 = $"Processing FileTransferRequest failed : {innerException.Message}";

            throw new FileTransferItemException(fileTransferItem, message2, innerException);
        }

        return handledTransferItems;

        // An item counts as completed only when its local source exists and is empty, and a marker
        // named after the file id exists under originPath. For file id 42 the marker is
        // "42_done.bin".
        bool HasCompletedFileTransferItem(FileTransferItem fileTransferItem)
        {
            if (System.IO.File.Exists(fileTransferItem.FileLocalSource) is false)
            {
                return false;
            }

            var systemFile = new System.IO.FileInfo(fileTransferItem.FileLocalSource);
            var physicalFileName = $"{fileTransferItem.FileId}_done.bin";
            var physicalPath = System.IO.Path.Combine(originPath, physicalFileName);

            return systemFile.Length <= 0 && System.IO.File.Exists(physicalPath);
        }
    }

    private async Task InitializeFileTransferItemAsync(FileTransferItem fileTransferItem,
        Action<FileTransferItemInformationOptions>? configurator = null)
    {
        await InitializeFileTransferItemsAsync(new[] { fileTransferItem }, configurator);
    }

    /// <summary>
    /// Items are appended to the shared queue under the lock before their download starts, so
    /// status queries can find them. If starting fails, they are removed again and marked Failed
    /// before the exception is rethrown.
    /// </summary>
    private async Task InitializeFileTransferItemsAsync(IEnumerable<FileTransferItem> fileTransferItems,
        Action<FileTransferItemInformationOptions>? configurator = null)
    {
        lock (_transferLock)
        {
            // Inserting at Count appends the items in their given order.
            _fileTransferItems.InsertAt(_fileTransferItems.Count, fileTransferItems.ToArray());
        }

        try
        {
            if (configurator is null)
            {
                await _fileUploadService.StartFileDownloadAsync(fileTransferItems);
            }
            else
            {
                await _fileUploadService.StartFileDownloadAsync(fileTransferItems, configurator);
            }
        }
        catch (Exception exception)
        {
            lock (_transferLock)
            {
                _fileTransferItems.RemoveAll(item => fileTransferItems.Contains(item));
                fileTransferItems.SetRange(item => item.SetValues(fileTransferItem =>
                {
                    fileTransferItem.Status = FileTransferStatus.Failed;
                    return fileTransferItem;
                }));
            }

            var message = $"There was an error while process the transfer item to the download process : {exception.Message}";
            throw new FileTransferItemException(fileTransferItems, message, exception);
        }
    }

    private async Task<IEnumerable<FileTransferItem>> GetAliveFileTransferItems(long fileId, string sourcePath,
        string? destinationPath = null, Action<FileTransferItemInformationOptions>? configurator = null)
    {
        var items = await GetExistingFileTransferItems(fileId, sourcePath, destinationPath, configurator);
        items = items.Where(transferItem => _aliveFileTransferStatuses.Contains(transferItem.Status)).ToList();
        return items;
    }

    /// <summary>
    /// Not materialized, so the status filter runs again on each enumeration.
    /// </summary>
    private async Task<IEnumerable<FileTransferItem>> GetNotAliveFileTransferItems(long fileId, string sourcePath,
        string? destinationPath = null, Action<FileTransferItemInformationOptions>? configurator = null)
    {
        var items = await GetExistingFileTransferItems(fileId, sourcePath, destinationPath, configurator);
        items = items.Where(transferItem => !_aliveFileTransferStatuses.Contains(transferItem.Status));
        return items;
    }
}
