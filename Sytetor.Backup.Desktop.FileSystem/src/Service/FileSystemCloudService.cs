/*
 * Connects the desktop file system to the cloud. It creates cloud files and their versions, reads
 * and deletes them, and starts and tracks file transfers. E-mail backup files are routed to the
 * PST API; every other file goes to the files and file-versions APIs. Local versions come from the
 * version management service, which also queues downloads and cancellations. Transfer items are
 * kept in one in-memory list guarded by a lock, and synchronization and download results go out
 * through the publisher.
 */
using Autofac;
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
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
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
    private readonly IPublisher _publisher;
    /// <summary>
    /// Every transfer item this service starts is appended here, and the same instances are later
    /// changed in place. Status queries and cancellations therefore read and change the objects
    /// stored in this list.
    /// </summary>
    private readonly List<FileTransferItem> _fileTransferItems;
    /// <summary>
    /// Guards every read and write of _fileTransferItems made in this file. Each use is a short
    /// lock with no await inside it.
    /// </summary>
    private readonly object _transferLock;

    public FileSystemCloudService(ILifetimeScope lifetimeScope, IDataEntityRepository<File, long> fileRepository,
        Func<IDataEntityRepository<File, long>> fileRepositoryFactory, IFileApiClient fileApiClient,
        IFileVersionApiClient fileVersionApiClient, IVersionManagementService versionManagementService,
        IConsumer<SynchronizationEvent> synchronizationEventConsumer, IConsumer<DownloadEvent> downloadEventConsumer,
        IExceptionProcessor<File> fileExceptionProcessor, IPublisher publisher, IPstFileApiClient emailBackupApiClient) : base(lifetimeScope)
    {
        _emailBackupApiClient = emailBackupApiClient;
        _fileRepository = fileRepository;
        _fileRepositoryFactory = fileRepositoryFactory;
        _fileApiClient = fileApiClient;
        _fileVersionApiClient = fileVersionApiClient;
        _versionManagementService = versionManagementService;
        _synchronizationEventConsumer = synchronizationEventConsumer;
        _downloadEventConsumer = downloadEventConsumer;
        _fileExceptionProcessor = fileExceptionProcessor;
        _publisher = publisher;
        // Transfer items are held only in this instance's list, so each service instance starts
        // with no transfers.
        _fileTransferItems = new List<FileTransferItem>();
        _transferLock = new object();
    }

    private readonly FileTransferStatus[] _finishedFileTransferStatuses =
    {
        FileTransferStatus.Waiting, FileTransferStatus.InProgress, FileTransferStatus.Valid,
        FileTransferStatus.Cancelled, FileTransferStatus.Failed,
    };

    /// <summary>
    /// Waiting and InProgress count as alive. GetAliveFileTransferItems keeps these statuses, and
    /// GetNotAliveFileTransferItems keeps every other status.
    /// </summary>
    private readonly FileTransferStatus[] _aliveFileTransferStatuses =
    {
        FileTransferStatus.Waiting, FileTransferStatus.InProgress,
    };

    private readonly CloudStatus[] _activeFileStatuses =
    {
        CloudStatus.active, CloudStatus.waiting_upload, CloudStatus.in_progress,
    };

    public async Task<IServiceResponse<FileInfo>> GetCloudFileAsync(IServiceRequest<File> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var file = request.Data;

            // The file's ManagedType flag picks the API. When CloudId is null, -1 is sent as the
            // cloud id.
            var fileInfo = IsEmailBackupFile(file)
                ? await _emailBackupApiClient.GetPstFileAsync(file.CloudId ?? -1)
                : await _fileApiClient.GetFileAsync(file, file.CloudId ?? -1);

            return fileInfo;
        });
    }

    public async Task<IServiceResponse<FileInfo>> GetCloudFileAsync(IServiceRequest<long> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            // Loads the local record by id and reuses the request for the File overload, so the
            // same API routing applies.
            var file = await _fileRepository.GetAsync(request.Data);

            return await GetCloudFileAsync(request.Reuse(file));
        });
    }

    public async Task<IServiceResponse<IEnumerable<FileVersionInfo>>> GetFileVersionsAsync(
        IServiceRequest<DomainItemSet<long>> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var data = request.Data;
            // Only the first id in the set is used. First throws InvalidOperationException when
            // Items is empty.
            var sourceId = data.Items.First();

            var file = await _fileRepository.GetAsync(sourceId);
            return await GetCloudFileVersionsAsync(file);
        });
    }

    public async Task<IServiceResponse<IEnumerable<FileVersionInfo>>> GetDownloadableFileVersionsAsync(
        IServiceRequest<DomainItemSet<long>> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var versions = (await GetFileVersionsAsync(request)).Data;
            // Goes through the public GetFileVersionsAsync, so versions is the Data of a wrapped
            // response. When that is null, the result is null rather than an empty sequence. Only
            // versions whose StatusId is 2 are kept.
            return versions?.Where(version => version.StatusId == 2);
        });
    }

    public async Task<IServiceResponse<FileVersion>> PrepareFileForSynchronizationAsync(IServiceRequest<File> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var file = request.Data;

            // The database check comes first and tests for an exact match. The e-mail check tests
            // a flag, and any other type falls through to the regular cloud file path. All three
            // paths return the newly made version together with its cloud id and number.
            if (file.ManagedType == Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.DatabaseBackup)
            {
                var (_, latestVersion) = await EnsureDatabaseBackupFileAtCloud(file);
                return latestVersion;
            }
            else if (file.ManagedType.HasFlag(Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.EmailBackup))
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

    public async Task<IServiceResponse<bool>> StartFileSynchronizationAsync(IServiceRequest<File> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            // One empty pair is made up front. It is filled only when the cloud has the file,
            // because ProcessFileTransferRequestAsync reads only Items[0].
            var fileTransferRequest = new FileTransferRequest<FileIdVersionPair>
            {
                Items = new List<FileIdVersionPair> { new() },
                Location = "FileSystemCloudService TransferRequest",
            };
            var file = request.Data;
            var synchronizationTopic = SynchronizationTopic.SynchronizationResult.ToString();

            // A file already marked as synched is not checked against the cloud; a "Check" result
            // is published at once.
            if (file.SynchronizationStatus == Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntrySynchronizationStatus.CloudSynched)
            {
                await _publisher.PublishAsync(new SynchronizationEvent
                {
                    File = file,
                    IsSucceded = true,
                    OperationId = "Check",
                }, synchronizationTopic);

                return false;
            }
            
            // The file is looked up through the files API here, whatever its type.
            var fileInfo = await _fileApiClient.GetFileAsync(file, file.CloudId ?? -1);
            // A null fileInfo makes the lifted comparison false. For example, a missing reply or
            // an Id of 0 both take the else branch.
            var isSynchronized = fileInfo?.Id > 0;
            
            if (isSynchronized)
            {
                fileTransferRequest.Items[0].FileId = file.Id;
                fileTransferRequest.Items[0].VersionNumber = fileInfo.LastVersion?.VersionNumber;
                // Asks for the cloud's latest version number. ProcessFileTransferRequestAsync
                // either returns existing finished downloads of the latest version or starts a new
                // item.
                var fileTransferItems = (await ProcessFileTransferRequestAsync(fileTransferRequest)).ToArray();
                var fileTransferItem = fileTransferItems.FirstOrDefault() ?? new FileTransferItem();
                var isFileTransferAvailable = fileTransferItems.Length != 0;
                // The item counts only when it belongs to this file. An empty result falls back to
                // a blank item, which never matches.
                var containsFileTransferItem = isFileTransferAvailable && fileTransferItem.FileId == file.Id;

                // An item that is not Successful or TransferCompleted publishes a download result.
                // When there is no matching item, a "Checked" synchronization result is published
                // instead. A completed item publishes nothing.
                if (containsFileTransferItem && IsNotCompleteFileTransferItem(fileTransferItem))
                {
                    await _publisher.PublishAsync(new DownloadEvent
                    {
                        File = file,
                        IsSucceded = true,
                        OperationId = "Transferred",
                    }, VersionManagementTopic.DownloadResult.ToString());
                }
                else if (containsFileTransferItem is false)
                {
                    await _publisher.PublishAsync(new SynchronizationEvent
                    {
                        File = file,
                        IsSucceded = true,
                        OperationId = "Checked",
                    }, synchronizationTopic);
                }
            }
            else
            {
                // The cloud holds no file under this id: the outcome is posted with an empty
                // message.
                await _publisher.PublishAsync(new SynchronizationEvent
                {
                    File = file,
                    IsSucceded = true,
                    OperationId = string.Empty,
                }, synchronizationTopic);
            }
            
            // Every path returns false; the outcome travels only through the published events.
            return false;
        });
    }

    /// <summary>
    /// Any other status counts as not complete, Failed and Cancelled included.
    /// </summary>
    private bool IsNotCompleteFileTransferItem(FileTransferItem fileTransferItem) =>
        fileTransferItem.Status is not (FileTransferStatus.Successful or FileTransferStatus.TransferCompleted);

    private async Task<(FileInfo FileInfo, FileVersion LatestVersion)> EnsureDatabaseBackupFileAtCloud(File file)
    {
        // A null file throws ArgumentException with "File" as its message. Otherwise the file
        // follows the same path as a regular backup file.
        var databaseFile = file ?? throw new ArgumentException("File");
        var (fileInfo, latestVersion) = await EnsureBackupFileAtCloud(databaseFile);

        return (fileInfo, latestVersion);
    }

    /// <summary>
    /// Throws ArgumentException when the file has no email backup or no email backup file. The
    /// e-mail file's cloud file, made with its schedule item when the backup session starts, and its
    /// versions are under the PST API.
    /// </summary>
    private async Task<(FileInfo FileInfo, FileVersion LatestVersion)> EnsureEmailBackupFileAtCloud(File file)
    {
        var emailBackupFile = file ?? throw new ArgumentException("File");
        var emailCloudFormatFiles = new List<File>() { emailBackupFile };
        FileVersion latestVersion;
        FileInfo fileInfo;

        // The list holds exactly the one file, so the first branch is the one taken.
        if (emailCloudFormatFiles.Count == 1)
        {
            // Reads the PST file by its current CloudId, or -1 when that is null. This method
            // never sets CloudId.
            fileInfo = await _emailBackupApiClient.GetPstFileAsync(emailBackupFile.CloudId ?? -1);
            latestVersion = await CreateLocalFileVersion(emailBackupFile);
            // The local version is made first, so that its path, length and hash can be registered
            // as a PST version.
            var versionInfo = await _emailBackupApiClient.CreatePstFileVersionAsync(latestVersion);

            // Only the Id, number and date come from the cloud reply. The hash and lengths stay as
            // version management produced them.
            latestVersion.Id = versionInfo.Id;
            latestVersion.VersionNumber = versionInfo.VersionNumber;
            latestVersion.VersionDate = versionInfo.VersionDate;
        }
        else
        {
            throw new ArgumentException("File");
        }

        return (fileInfo, latestVersion);
    }

    private async Task<(FileInfo FileInfo, FileVersion LatestVersion)> EnsureBackupFileAtCloud(File file)
    {
        FileVersion version;
        // Creating the cloud file is tried every time; its result decides whether a cloud version
        // is registered too.
        var fileInfo = await _fileApiClient.CreateFileAsync(file);

        // When creation yields no cloud file, the cloud entry is described from the local record,
        // and no cloud version is created.
        if (fileInfo is null)
        {
            fileInfo = new FileInfo
            {
                Id = file.CloudId ?? -1,
                Name = file.Name,
                Path = file.Path,
                Length = file.Length,
            };
            version = await CreateLocalFileVersion(file);
        }
        else
        {
            // CloudId is set before the local version is made, so the version's FileCloudId
            // carries the new cloud id.
            file.CloudId = fileInfo.Id;
            version = await CreateLocalFileVersion(file);
            // The version is registered under the files-API cloud file just created.
            var versionInfo = await _fileVersionApiClient.CreateFileVersionAsync(file, version);

            version.Id = versionInfo.Id;
            version.FileCloudId = versionInfo.FileId;
            version.VersionNumber = versionInfo.VersionNumber;
            version.VersionDate = versionInfo.VersionDate;
            // The cloud's hash wins unless the reply has none, in which case the locally computed
            // hash is kept.
            version.Hash = versionInfo.Hash ?? version.Hash;
        }

        return (fileInfo, version);
    }

    /// <summary>
    /// Creates the file's next local version through version management.
    /// </summary>
    private async Task<FileVersion> CreateLocalFileVersion(File file)
    {
        // The request is built by version management's own message factory. A failed or empty
        // response is turned into an exception below.
        var versionResponse = await _versionManagementService.CreateVersionAsync(
            _versionManagementService.Context.MessageFactory.CreateServiceRequest(this, file));
        // With no Data, the response's own exception is thrown when it has one, otherwise
        // ArgumentException("File").
        var versionInfo = versionResponse.Data ?? throw versionResponse.Exception ?? new ArgumentException("File");

        // VersionType is stored as lowercase text. StartEmailFileUploadAsync parses it back
        // case-insensitively. VersionDate is the local clock, and the cloud callers overwrite it.
        return new FileVersion
        {
            FileId = file.Id,
            FileCloudId = file.CloudId,
            Name = file.Name,
            VersionPath = versionInfo.VersionPath,
            SignaturePath = versionInfo.SignaturePath,
            Length = versionInfo.VersionLength,
            RealLength = versionInfo.RealLength,
            Hash = versionInfo.VersionHash,
            VersionNumber = versionInfo.VersionNumber,
            VersionType = versionInfo.VersionType.ToString().ToLowerInvariant(),
            VersionDate = DateTime.Now,
        };
    }

    /// <summary>
    /// Handles each file id and version pair. A pair whose version is not found in the cloud is
    /// skipped, so the result can be empty. Downloads are queued at version management.
    /// </summary>
    public async Task<IServiceResponse<IEnumerable<FileTransferItem>>> StartFileTransferAsync(
        IServiceRequest<FileTransferRequest<FileIdVersionPair>> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var fileIdVersionPairs = request.Data.Items;
            var fileTransferItems = new List<FileTransferItem>();
            var emailUploadItems = new List<FileTransferItem>();

            foreach (var pair in fileIdVersionPairs)
            {
                var file = await _fileRepository.GetAsync(pair.FileId);
                // E-mail uploads take their own path. That path registers and tracks its item
                // itself, so the loop moves on without the version lookup below.
                if (request.Data.TransferType == FileTransferType.Upload && IsEmailBackupFile(file))
                {
                    emailUploadItems.Add(await StartEmailFileUploadAsync(file, request.Data));
                    continue;
                }

                var fileVersions = await GetCloudFileVersionsAsync(file);
                // Versions are matched by number. A pair whose number is not in the cloud list
                // yields no item.
                var fileVersion = fileVersions?.FirstOrDefault(version => version.VersionNumber.Equals(pair.VersionNumber));

                if (fileVersion is not null)
                {
                    // Any transfer type other than Upload is recorded as Download.
                    fileTransferItems.Add(new FileTransferItem
                    {
                        Id = Guid.NewGuid(),
                        FileId = pair.FileId,
                        VersionNumber = pair.VersionNumber,
                        File = file,
                        CloudFileId = file.CloudId,
                        Location = request.Data.Location,
                        TotalLength = fileVersion.Length,
                        TransferType = request.Data.TransferType == FileTransferType.Upload
                            ? FileTransferType.Upload
                            : FileTransferType.Download,
                        Status = FileTransferStatus.Waiting,
                        Request = request.Data,
                    });
                }
            }

            // All non-e-mail items are added to the shared list in one batch before downloads
            // start. Upload items in this batch are stored but not started by
            // StartFileDownloadAsync.
            await InitializeFileTransferItemsAsync(fileTransferItems);

            // E-mail upload items come first in the result, followed by the other items in request
            // order.
            return emailUploadItems.Concat(fileTransferItems);
        }, null, null, true);
    }

    /// <summary>
    /// An e-mail file's upload: its new version is made and registered under the PST API, the
    /// upload operation is opened there, and the version is handed to the upload service on the
    /// version-ready topic, which uploads it and reports the result on the synchronization topic.
    /// The item is tracked before the version is handed on, so that a quick result finds it.
    /// </summary>
    private async Task<FileTransferItem> StartEmailFileUploadAsync(File file, FileTransferRequest<FileIdVersionPair> request)
    {
        // For an e-mail file, this always takes the PrepareFileForSynchronizationAsync branch that
        // registers a PST version. A failed or null response throws.
        var version = (await PrepareFileForSynchronizationAsync(Context.MessageFactory.CreateServiceRequest(this, file)))
            .ThrowIfFailedOrNull("Invalid response!");
        // The operation id from the PST upload call is carried by the version-ready event that is
        // published below.
        var operation = await _emailBackupApiClient.UploadPstFileAsync(file.CloudId ?? -1);
        // The lowercase VersionType text stored by CreateLocalFileVersion is parsed back with
        // ignoreCase set to true.
        var versionReadyEvent = _versionManagementService.Context.EventFactory.CreateVersionReadyEvent(operation.OperationId, file,
            Enum.Parse<VersionType>(version.VersionType, true), version.VersionPath, version.Hash, version.Length,
            version.RealLength, version.SignaturePath);
        // Unlike download items, this item starts as InProgress with a start time, and its
        // Location is the file's own path rather than the request's location.
        var fileTransferItem = new FileTransferItem
        {
            Id = Guid.NewGuid(),
            FileId = file.Id,
            VersionNumber = version.VersionNumber,
            File = file,
            CloudFileId = file.CloudId,
            Location = file.Path,
            TotalLength = version.Length,
            TransferType = FileTransferType.Upload,
            Status = FileTransferStatus.InProgress,
            StartedAt = DateTime.Now,
            Request = request,
        };
        // This appends the item to the shared list. Its StartFileDownloadAsync pass skips it
        // because it is an upload.
        await InitializeFileTransferItemAsync(fileTransferItem);
        await _publisher.PublishAsync(versionReadyEvent, versionReadyEvent.Topic);

        return fileTransferItem;
    }

    /// <summary>
    /// A flag test, so any ManagedType that includes EmailBackup counts, even when other flags are
    /// set.
    /// </summary>
    private static bool IsEmailBackupFile(File file) =>
        file.ManagedType.HasFlag(Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.EmailBackup);

    /// <summary>
    /// An e-mail file's versions are under the PST API, any other file's under the files API.
    /// </summary>
    private async Task<IEnumerable<FileVersionInfo>> GetCloudFileVersionsAsync(File file) => IsEmailBackupFile(file)
        ? await _emailBackupApiClient.GetPstFileVersionsAsync(file.CloudId ?? -1)
        : await _fileApiClient.GetFileVersionsAsync(file, file.CloudId ?? -1);

    /// <summary>
    /// Downloads each item's version to its location through version management, one after the
    /// other, and records the outcome on the item.
    /// </summary>
    private async Task<IEnumerable<FileTransferItem>> StartFileDownloadAsync(IEnumerable<FileTransferItem> fileTransferItems)
    {
        // Monitoring is ensured before the first download is queued.
        await EnsureMonitoringStartedAsync();

        // A void item stands for "nothing reported" and has no version to download; upload items
        // are left to the upload side.
        foreach (var fileTransferItem in fileTransferItems.Where(item =>
                     item.Status != FileTransferStatus.NotTransferring && item.TransferType == FileTransferType.Download))
        {
            // The status and start time are set before the await, so a status query made during
            // the call already sees the item as in progress.
            fileTransferItem.Status = FileTransferStatus.InProgress;
            fileTransferItem.StartedAt = DateTime.Now;
            // A null VersionNumber is sent as 0, and a non-null one is cast to int.
            var downloadResponse = await _versionManagementService.DownloadVersionAsync(
                Context.MessageFactory.CreateServiceRequest(this, new DownloadVersionRequest
                {
                    File = fileTransferItem.File,
                    VersionNumber = (int)(fileTransferItem.VersionNumber ?? 0),
                    Destination = fileTransferItem.Location,
                }));
            // A queued download stays in progress until its download event arrives.
            fileTransferItem.Status = downloadResponse.Data ? FileTransferStatus.InProgress : FileTransferStatus.Failed;
            // A successful call leaves Message null, because it copies the response's exception
            // message whether or not one exists.
            fileTransferItem.Message = downloadResponse.Exception?.Message;
        }

        // Returns the same sequence it was given. Its items are the instances stored in the shared
        // list, now updated.
        return fileTransferItems;
    }

    public async Task<IServiceResponse<IEnumerable<FileTransferItem>>> CancelFileTransfersAsync(
        IServiceRequest<FileTransferRequest<long>> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var fileIds = request.Data.Items;
            // Waiting, InProgress, Failed and Valid items can be cancelled. Successful, completed
            // and already cancelled items are left as they are.
            var fileTransferStatuses = new[]
            {
                FileTransferStatus.Waiting, FileTransferStatus.InProgress,
                FileTransferStatus.Failed, FileTransferStatus.Valid,
            };
            var items = new List<FileTransferItem>();

            foreach (var fileId in fileIds)
            {
                // Items are looked up by file id and the request's location.
                items.AddRange((await GetExistingFileTransferItems(fileId, request.Data.Location))
                    .Where(item => fileTransferStatuses.Contains(item.Status)));
            }

            // Drops repeats, for example when the same file id appears twice in the request.
            items = items.Distinct().ToList();
            // One cancel call is made per item, keyed only by FileId. Two items of the same file
            // therefore send two cancellations for that file.
            var taskOperations = from item in items
                let taskOperation = _versionManagementService.CancelDownloadAsync(
                    Context.MessageFactory.CreateServiceRequest(this, item.FileId))
                select taskOperation;
            var tasks = taskOperations.ToList();

            // The cancellations run together. If any one throws, WhenAll rethrows and no item
            // below is marked Cancelled.
            await Task.WhenAll(tasks);
            // Items are marked Cancelled but stay in the shared list.
            items.ForEach(item => item.Status = FileTransferStatus.Cancelled);

            return items.AsEnumerable();
        });
    }

    public async Task<IServiceResponse<IEnumerable<FileTransferItem>>> GetFileTransferStatusAsync(
        IServiceRequest<FileTransferQuery> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var data = request.Data;
            var fileIds = data.FileIds;
            var items = new List<FileTransferItem>();
            // The option flags are copied only when the query carries options. With no options,
            // the configurator is null and no extra information is loaded.
            Action<FileTransferItemInformationOptions>? configurator = data.TransferItemInformationOptions is not { } wanted ? null : options =>
            {
                options.IncludeLocalFileInstance = wanted.IncludeLocalFileInstance;
                options.IncludeCloudFileInstance = wanted.IncludeCloudFileInstance;
                options.IncludeCloudFileVersions = wanted.IncludeCloudFileVersions;
            };

            // Without file ids, a snapshot of the whole list is taken under the lock, filtered by
            // TransferType when one is given. The information options are not applied on this
            // branch.
            if (fileIds is null)
            {
                lock (_transferLock)
                {
                    items.AddRange(_fileTransferItems.Where(item =>
                        data.TransferType is null || item.TransferType == data.TransferType));
                }
            }
            else
            {
                // With file ids, items are looked up for each id without a location filter. Items
                // for an id that appears twice are added twice.
                foreach (var fileId in fileIds)
                {
                    // Each item carries what the query asks for: its local file, cloud file, versions.
                    foreach (var item in await GetExistingFileTransferItems(fileId, null))
                    {
                        if (configurator is not null)
                            await LoadFileTransferItemInformation(configurator, [item]);
                        items.Add(item);
                    }
                }
            }

            return items.AsEnumerable();
        });
    }

    public async Task<IServiceResponse<bool>> DeleteFileAsync(IServiceRequest<DeleteRequestData<File>> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var deleteRequestData = request.Data;
            var file = deleteRequestData.Item;

            // Routed like GetCloudFileAsync: e-mail files are deleted through the PST API and the
            // rest through the files API, with -1 sent when CloudId is null.
            return IsEmailBackupFile(file)
                ? await _emailBackupApiClient.DeletePstFileAsync(file.CloudId ?? -1)
                : await _fileApiClient.DeleteFileAsync(file, file.CloudId ?? -1);
        });
    }

    private async Task<IEnumerable<FileTransferItem>> ProcessFileTransferRequestAsync(
        FileTransferRequest<FileIdVersionPair> fileTransferRequest,
        Action<FileTransferItemInformationOptions>? configurator = null)
    {
        // Only the first pair is read, so callers send one pair per request.
        var fileId = fileTransferRequest.Items[0].FileId;
        var versionId = fileTransferRequest.Items[0].VersionNumber;
        var originPath = fileTransferRequest.Location;
        var file = await _fileRepository.GetAsync(fileId);
        var availableVersions = (await GetCloudFileVersionsAsync(file)).ToList();
        // The latest version is the one with the highest version number among active versions,
        // for example 7 out of active versions 3, 5 and 7.
        var latestVersion = availableVersions
            .Where(version => version.StatusId == 2).MaxBy(version => version.VersionNumber)!;
        // Candidates are download items of this file at the same location that are neither Waiting
        // nor InProgress and carry the cloud's latest version number, not the requested one. For
        // example, a request for version 5 while the latest is 7 still reuses a finished download
        // of version 7.
        var fileTransferItems = (await GetNotAliveFileTransferItems(fileId, originPath, null, configurator))
            .Where(transferItem => transferItem.TransferType == FileTransferType.Download)
            .Where(transferItem => transferItem.VersionNumber.Equals(latestVersion.VersionNumber))
            .ToList();
        // The requested version must be among the returned versions, because its length is read
        // from that match.
        var fileTransferItem = new FileTransferItem
        {
            Id = Guid.NewGuid(),
            FileId = fileId,
            Status = FileTransferStatus.Waiting,
            VersionNumber = versionId,
            File = file,
            CloudFileId = file.CloudId,
            Location = originPath,
            TotalLength = availableVersions.FirstOrDefault(available => available.VersionNumber.Equals(versionId))!.Length,
            TransferType = FileTransferType.Download,
            Request = fileTransferRequest,
        };
        
        var handledTransferItems = new List<FileTransferItem>();
        if (fileTransferItems.Any())
        {
            // If any candidate has already completed, the candidates are returned as they are.
            // Otherwise every candidate is restarted, and the new item is discarded in both cases.
            if (fileTransferItems.Any(transferItem => transferItem.Status == FileTransferStatus.Successful))
            {
                handledTransferItems.AddRange(fileTransferItems);
            }
            else
            {
                handledTransferItems.AddRange(await StartFileDownloadAsync(fileTransferItems));
            }
            
            return handledTransferItems;
        }
        
        // A null or non-positive version number fails this test and throws. A valid one is
        // appended to the shared list and its download is started.
        if (fileTransferItem.VersionNumber > 0)
        {
            await InitializeFileTransferItemAsync(fileTransferItem, configurator);
            // InitializeFileTransferItemAsync appends this item to the shared queue; the item itself
            // is returned, as other requests may append theirs meanwhile.
            handledTransferItems.Add(fileTransferItem);
        }
        else
        {
            var message = $"Processing FileTransferRequest failed : {nameof(FileTransferItem.VersionNumber)} produced an invalid value.";

            throw new InvalidOperationException(message);
        }

        return handledTransferItems;
    }

    private async Task InitializeFileTransferItemAsync(FileTransferItem fileTransferItem,
        Action<FileTransferItemInformationOptions>? configurator = null)
    {
        // Wraps the single item in an array so the batch path handles it, including removal on
        // failure.
        await InitializeFileTransferItemsAsync(new[] { fileTransferItem }, configurator);
    }

    private async Task InitializeFileTransferItemsAsync(IEnumerable<FileTransferItem> fileTransferItems,
        Action<FileTransferItemInformationOptions>? configurator = null)
    {
        // Items are appended before any download starts, so status queries and download events can
        // find them while the download runs.
        lock (_transferLock)
        {
            _fileTransferItems.InsertRange(_fileTransferItems.Count, fileTransferItems.ToArray());
        }

        // The sequence is enumerated again here and in the catch block; callers pass lists or
        // arrays.
        try
        {
            await StartFileDownloadAsync(fileTransferItems);
        }
        catch (Exception exception)
        {
            // On any failure the whole batch is removed from the list and marked Failed, including
            // items whose downloads were already queued.
            lock (_transferLock)
            {
                _fileTransferItems.RemoveAll(item => fileTransferItems.Contains(item));
                foreach (var fileTransferItem in fileTransferItems)
                {
                    fileTransferItem.Status = FileTransferStatus.Failed;
                }
            }

            var message = $"There was an error while process the transfer item to the download process : {exception.Message}";
            // The original exception is kept as the inner exception.
            throw new InvalidOperationException(message, exception);
        }
    }

    private async Task<IEnumerable<FileTransferItem>> GetAliveFileTransferItems(long fileId, string sourcePath,
        string? destinationPath = null, Action<FileTransferItemInformationOptions>? configurator = null)
    {
        var items = await GetExistingFileTransferItems(fileId, sourcePath, destinationPath, configurator);
        // Keeps only Waiting and InProgress items and makes them a list.
        items = items.Where(transferItem => _aliveFileTransferStatuses.Contains(transferItem.Status)).ToList();
        return items;
    }

    private async Task<IEnumerable<FileTransferItem>> GetNotAliveFileTransferItems(long fileId, string sourcePath,
        string? destinationPath = null, Action<FileTransferItemInformationOptions>? configurator = null)
    {
        var items = await GetExistingFileTransferItems(fileId, sourcePath, destinationPath, configurator);
        // Keeps every status other than Waiting and InProgress. The filter stays lazy and runs
        // again each time the result is enumerated.
        items = items.Where(transferItem => !_aliveFileTransferStatuses.Contains(transferItem.Status));
        return items;
    }
}
