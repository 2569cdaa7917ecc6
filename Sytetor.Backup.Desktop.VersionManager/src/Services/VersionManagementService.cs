/*
 * Creates file versions with retries, and rebuilds requested versions locally from cloud
 * downloads. DownloadVersionAsync registers a per-file entry in _downloadBag and posts the request
 * to _downloadQueue, which runs HandleDownloadAsync concurrently. HandleDownloadAsync fetches the
 * operation ids, downloads the base file, applies an optional shift part and then an optional
 * delta part, removes temporary files and publishes a result event. Status and cancellation calls
 * read or remove the same _downloadBag entries while handlers run. _pauseEvent gates every
 * download: StartAsync sets it, StopAsync resets it, and DownloadAsync blocks until it is set.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks.Dataflow;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction;
using TopicKeyStore = Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.VersionManager.Components.VersionManagement;
using DeltaFile = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;

namespace Sytetor.Backup.Desktop.VersionManager.Services;

/// <summary>
/// Context, Logger, IsRunning and the TryServiceResponse helpers are inherited from the base class,
/// since none of them is declared here.
/// </summary>
public class VersionManagementService : ServiceBase<IVersionManagementContext>, IVersionManagementService
{
    #region Fields

    /// <summary>
    /// Called once per successful .revert download to get a repository for that single update in
    /// HandleDownloadAsync's finally block.
    /// </summary>
    private readonly Func<IDataEntityRepository<DeltaFile, long>> _fileRepositoryFactory;
    private readonly IDataEntityRepository<DeltaFile, long> _fileRepo;
    private readonly IPstFileApiClient _pstFileApi;
    private readonly IDatabaseBackupFileApiClient _dbFileApiClient;
    private readonly IVersionManager _versionManager;
    private readonly IUsnSqlVersionManager _usnSqlVersionManager;
    private readonly ITalvoVelupVersionManager _talvoVelupVersionManager;
    private readonly IFileApiClient _fileApiClient;
    private readonly IFileDownloadService _downloadService;
    /// <summary>
    /// Posted to by DownloadVersionAsync only after an entry for the file id has been added to
    /// _downloadBag, which HandleDownloadAsync then reads by indexer.
    /// </summary>
    private readonly ActionBlock<DownloadVersionRequest> _downloadQueue;
    private readonly IConsumer<SynchronizationEvent> _synchronizationEventConsumer;
    private readonly IFileExceptionHistoryService _fileExceptionHistoryService;
    /// <summary>
    /// Starts unsignaled, so any download reaching DownloadAsync blocks its handler until
    /// StartAsync sets the event.
    /// </summary>
    private readonly ManualResetEventSlim _pauseEvent = new(false);
    /// <summary>
    /// Keyed by file id. An entry lives from acceptance in DownloadVersionAsync until
    /// CancelDownloadAsync or the finally block of HandleDownloadAsync removes it, and its presence
    /// is what refuses a second request for the same id.
    /// </summary>
    private readonly ConcurrentDictionary<long, DownloadItem> _downloadBag = new();
    /// <summary>
    /// Computed once and used both to create and to publish each download result event.
    /// </summary>
    private readonly string _downloadTopic = TopicKeyStore.VersionManagementTopic.DownloadResult.ToString();

    #endregion

    #region Ctor

    public VersionManagementService(ILifetimeScope lifetimeScope, Func<IDataEntityRepository<DeltaFile, long>> fileRepositoryFactory, IDataEntityRepository<DeltaFile, long> fileRepo, IPstFileApiClient pstFileApi, IDatabaseBackupFileApiClient dbFileApiClient, IVersionManager versionManager, IUsnSqlVersionManager usnSqlVersionManager, IFileApiClient fileApiClient, IFileDownloadService downloadService, IFileExceptionHistoryService fileExceptionHistoryService, IConsumer<SynchronizationEvent> synchronizationEventConsumer, ITalvoVelupVersionManager talvoVelupVersionManager) : base(lifetimeScope)
    {
        _fileRepositoryFactory = fileRepositoryFactory;
        _fileRepo = fileRepo;
        _pstFileApi = pstFileApi;
        _dbFileApiClient = dbFileApiClient;
        _versionManager = versionManager;
        _usnSqlVersionManager = usnSqlVersionManager;
        _fileApiClient = fileApiClient;
        _downloadService = downloadService;
        _fileExceptionHistoryService = fileExceptionHistoryService;
        // Up to ten HandleDownloadAsync calls run at once; further requests wait inside the block
        // until a slot frees.
        _downloadQueue = new ActionBlock<DownloadVersionRequest>(HandleDownloadAsync, new ExecutionDataflowBlockOptions
        {
            MaxDegreeOfParallelism = 10
        });
        _synchronizationEventConsumer = synchronizationEventConsumer;
        _talvoVelupVersionManager = talvoVelupVersionManager;
    }

    #endregion

    #region Services

    /// <summary>
    /// The event subscription is started before the gate opens. The response of StartEventAsync is
    /// not inspected, so this returns true either way.
    /// </summary>
    public async Task<bool> StartAsync()
    {
        await StartEventAsync();
        _pauseEvent.Set();
        return true;
    }

    /// <summary>
    /// Only closes the gate: downloads already past the Wait in DownloadAsync keep running, and
    /// later ones block until StartAsync is called again.
    /// </summary>
    public Task<bool> StopAsync()
    {
        _pauseEvent.Reset();
        return Task.FromResult(true);
    }

    /// <summary>
    /// Subscribes only when the account policy allows database backup and the consumer is not
    /// already running, so repeated starts do not register a second handler.
    /// </summary>
    public async Task<IServiceResponse<bool>> StartEventAsync()
    {
        return await TryServiceResponseAsync(async () =>
        {
            if (Context.Configuration.AccountPolicy.AllowDatabaseBackup && _synchronizationEventConsumer.Status != ComponentStatus.Running)
            {
                await _synchronizationEventConsumer.StartAsync(TopicKeyStore.SynchronizationTopic.SynchronizationResult.ToString(),
                    1, async (synchronizationEvent) =>
                    {
                        // Each result carrying a file Uuid completes the matching USN version run;
                        // any error is logged and swallowed so one bad event does not stop the
                        // consumer.
                        try
                        {
                            if (synchronizationEvent?.File?.Uuid is { } uuid)
                            {
                                _usnSqlVersionManager.FinishVersionExecution(uuid);
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.LogError(e, "USN Database backup upload result handling failed!");
                        }
                    });
            }

            return true;
        }, false);
    }

    /// <summary>
    /// Files with Usn versioning go to the USN manager; every other versioning type uses the
    /// general manager.
    /// </summary>
    private IVersionManager GetVersionManager(DeltaFile file) =>
        file.FileVersioningType == FileVersioningType.Usn
            ? _usnSqlVersionManager
            : _versionManager;

    /// <summary>
    /// Runs the version creation through the activity executor. With maxTryCount 2 and retryCount
    /// 1, tryNumber reaches 2 on the second attempt, which is the only attempt whose unrecognized
    /// failure gets logged. A null result is rejected by the validation handler. The response
    /// carries the last result and the exception from the last attempt only.
    /// </summary>
    public async Task<IServiceResponse<VersionInfo>> CreateVersionAsync(
        IServiceRequest<DeltaFile> serviceRequest, CancellationToken ct = default)
    {
        Exception? finalException = null;
        uint tryNumber = 0;
        uint maxTryCount = 2;

        // Access failures, matched by exception type or by message fragments including a localized
        // one, are recorded in the file exception history on every attempt. A failure while
        // recording is logged and not rethrown.
        async Task<ActivityDirective> DecideFlowFromException(Exception exception)
        {
            switch (exception)
            {
                // user is not authorized to access the file, record the exception history
                case UnauthorizedAccessException:
                case var _ when exception.ContainsMessage("Unable to Read File"):
                case var _ when exception.ContainsMessage("Access to the path"):
                case var _ when exception.ContainsMessage("Access to the cloud file is denied"):
                case var _ when exception.ContainsMessage("Bulut dosyasına erişim engellendi"):
                    try
                    {
                        await _fileExceptionHistoryService.CreateAsync(
                                Context.MessageFactory.CreateServiceRequest(this,
                                    new FileExceptionHistory(serviceRequest.Data.Id, serviceRequest.Data.Path,
                                        exception.Message, FileExpcetionType.UnableToRead)));
                    }
                    catch (Exception e)
                    {
                        Logger.LogError(e, "File access error logging failed!");
                    }

                    break;

                default:

                    // Example: the first attempt fails with tryNumber 1, nothing is logged and a
                    // retry follows; the second attempt fails with tryNumber 2, and the failure is
                    // logged.
                    if (tryNumber >= maxTryCount)
                    {
                        exception.Log("Version creation failed!", Logger, this);
                    }

                    break;
            }

            // Kept so the service response reports the exception, since the executor result alone
            // does not carry it.
            finalException = exception;

            // Only an ActivityException with this error code aborts the remaining attempts; every
            // other exception, including the access ones above, asks for a retry.
            return exception is ActivityException { ErrorCode: -40346 }
                ? new ActivityDirective
                {
                    SuggestedFlow = ActivityFlow.Abort,
                    Comments = "Invalid signature exceptions should be handled by applying an appropriate fix."
                }
                : new ActivityDirective
                {
                    SuggestedFlow = ActivityFlow.Retry,
                    Comments = "Retry should be performed for unrecognized exceptions."
                };
        }

        var asyncOperation = Context.ActivityExecutor.TryActivityAsync(async cancellationToken =>
            {
                // Cleared at the start of each attempt so a success after a failed attempt does
                // not report the earlier exception.
                finalException = null;
                tryNumber++;
                return await GetVersionManager(serviceRequest.Data)
                    .CreateVersionAsync(serviceRequest.Data, cancellationToken);
            }, $"Create version > {serviceRequest.Data}",
            exceptionHandler: exception => DecideFlowFromException(exception),
            resultValidationHandler: result => Task.FromResult(result != null),
            executionTimeout: TimeSpan.FromDays(2),
            retryCount: maxTryCount - 1,
            ct: ct);
        // When every attempt fails, the result passed here may be null, and finalException holds
        // the last exception.
        return Context.MessageFactory.CreateServiceResponse(this, await asyncOperation, finalException);
    }

    /// <summary>
    /// Refuses the request while the application is not running, or when the same file id already
    /// has an entry. Otherwise the request is queued, and its actual outcome is reported later
    /// through the download event.
    /// </summary>
    public async Task<IServiceResponse<bool>> DownloadVersionAsync(
        IServiceRequest<DownloadVersionRequest> serviceRequest)
    {
        if (!IsRunning())
        {
            Logger.LogWarning($"Download event received and ignored as the application is in {Context.Runtime.Application.Status} status.");
            return Context.MessageFactory.CreateServiceResponse(this, false,
                Context.MessageFactory.CreateComponentException(this,
                    $"Download request refused. App is {Context.Runtime.Application.Status}"));
        }

        // A repeated request for a file id that is already queued is refused, so two handlers
        // never share one token source and the same temp files.
        if (!_downloadBag.TryAdd(serviceRequest.Data.File.Id,
                new DownloadItem { Cts = new CancellationTokenSource(), Status = DownloadStatus.Pending }))
        {
            return Context.MessageFactory.CreateServiceResponse(this, false,
                Context.MessageFactory.CreateComponentException(this,
                    $"Download request refused. File {serviceRequest.Data.File.Id} is already queued."));
        }

        // try queueing,
        await _downloadQueue.SendAsync(serviceRequest.Data);

        return Context.MessageFactory.CreateServiceResponse(this, true);
    }

    /// <summary>
    /// A cancelled token source takes precedence over the stored status; an id with no entry
    /// reports NotInQueue.
    /// </summary>
    public Task<IServiceResponse<DownloadStatus>> QueryDownloadStatus(IServiceRequest<long> request)
    {
        var status = DownloadStatus.NotInQueue;
        if (_downloadBag.TryGetValue(request.Data, out var downloadContext))
        {
            status = downloadContext.Cts.IsCancellationRequested
                ? DownloadStatus.Cancelled
                : downloadContext.Status;
        }

        return Task.FromResult(Context.MessageFactory.CreateServiceResponse(this, status));
    }

    /// <summary>
    /// CompletedLength is written by download callbacks on other threads, so it is read with
    /// Interlocked.Read to get a whole 64-bit value.
    /// </summary>
    public Task<IServiceResponse<DownloadProgressInfo>> QueryDownloadProgress(IServiceRequest<long> request)
    {
        var status = new DownloadProgressInfo { Status = DownloadStatus.NotInQueue };
        if (_downloadBag.TryGetValue(request.Data, out var downloadContext))
        {
            status.Status = downloadContext.Cts.IsCancellationRequested
                ? DownloadStatus.Cancelled
                : downloadContext.Status;
            status.CompletedLength = Interlocked.Read(ref downloadContext.CompletedLength);
        }

        return Task.FromResult(Context.MessageFactory.CreateServiceResponse(this, status));
    }

    /// <summary>
    /// Returns false when the id has no entry. The entry is removed before its token is cancelled,
    /// so the running handler sees cancellation through the token passed to its downloads.
    /// </summary>
    public Task<IServiceResponse<bool>> CancelDownloadAsync(IServiceRequest<long> request)
    {
        var removeResult = false;
        if (_downloadBag.TryRemove(request.Data, out var cancellationTokenSource))
        {
            removeResult = true;
            cancellationTokenSource.Cts.Cancel();
        }

        return Task.FromResult(Context.MessageFactory.CreateServiceResponse(this, removeResult));
    }

    /// <summary>
    /// Blocks synchronously on the pause gate before building the request, so a stopped service
    /// holds the calling handler here. The progress callback is attached to the request, and the
    /// response's Data is the success flag.
    /// </summary>
    private async Task<bool> DownloadAsync(string operationId, string destination, DeltaFile file,
        Action<long>? onBytesWritten = null, CancellationToken ct = default)
    {
        _pauseEvent.Wait();
        var downloadMessage = _downloadService.Context.ObjectFactory
            .CreateDownloadRequest(operationId, destination, file, DownloadType.Version, 2, ct);
        downloadMessage.OnBytesWritten = onBytesWritten;

        var downloadResponse = await _downloadService.DownloadFileAsync(
            Context.MessageFactory.CreateServiceRequest(this, downloadMessage));

        return downloadResponse.Data;
    }

    /// <summary>
    /// Arm order matters: DatabaseBackup and MonitoredChild match exact values, while email backups
    /// match by flag. A version number of zero or less calls the overload without a version. A
    /// missing CloudId is passed as -1, and any other type yields null.
    /// </summary>
    private async Task<FileDownloadInfo?> GetDownloadInfoAsync(DownloadVersionRequest req) =>
        req.File.ManagedType switch
        {
            ManagedFileSystemEntryType.DatabaseBackup =>
                req.VersionNumber <= 0
                    ? await _dbFileApiClient.DownloadSqlFileAsync(req.File.CloudId ?? -1)
                    : await _dbFileApiClient.DownloadSqlFileAsync(req.File.CloudId ?? -1, req.VersionNumber),
            _ when req.File.ManagedType.HasFlag(ManagedFileSystemEntryType.EmailBackup) =>
                req.VersionNumber <= 0
                    ? await _pstFileApi.DownloadPstFileAsync(req.File.CloudId ?? -1)
                    : await _pstFileApi.DownloadPstFileAsync(req.File.CloudId ?? -1, req.VersionNumber),
            ManagedFileSystemEntryType.MonitoredChild =>
                req.VersionNumber <= 0
                    ? await _fileApiClient.DownloadFileAsync(req.File)
                    : await _fileApiClient.DownloadFileAsync(req.File, req.VersionNumber),
            _ => null
        };

    /// <summary>
    /// The event starts as successful and is flipped to failed by any failed step or exception. The
    /// finally block always cleans up, finishes any .revert handling and publishes the event.
    /// </summary>
    private async Task HandleDownloadAsync(DownloadVersionRequest req)
    {
        // With no explicit destination, the file's own path is used, the same fallback repeated
        // for every destination below.
        var de = Context.EventFactory.CreateDownloadEvent(_downloadTopic,
            this, req.File, true, operationId: null, destination: req.Destination ?? req.File?.Path);
        try
        {
            // If CancelDownloadAsync removed the entry before this handler ran, the indexer throws
            // and the catch reports a failed download.
            var downloadItem = _downloadBag[req.File.Id];
            downloadItem.Status = DownloadStatus.Downloading;
            // Reset so progress starts from zero for this run.
            Interlocked.Exchange(ref downloadItem.CompletedLength, 0);

            var ver = await GetDownloadInfoAsync(req);
            de.OperationId = ver.BaseOperation;

            // With neither a shift nor a delta operation, the base is downloaded straight to the
            // final destination; otherwise it goes to a temporary "{Id}.base". Example: id 42 with
            // a delta becomes 42.base in the temp folder for a monitored file, or beside the
            // destination for email and database backups.
            string basePath = string.IsNullOrEmpty(ver.DeltaOperation) && string.IsNullOrEmpty(ver.ShiftOperation)
                ? string.IsNullOrEmpty(req.Destination) ? req.File.Path : req.Destination
                : CreateTempFilePath(req.File.ManagedType, $"{req.File.Id}.base", string.IsNullOrEmpty(req.Destination) ? req.File.Path : req.Destination);

            // Creates the target folder so the base download does not fail on a missing directory.
            Directory.CreateDirectory(Path.GetDirectoryName(basePath));

            // Base progress is reported as absolute bytes written.
            Action<long> actonBase = (bytesWritten) => Interlocked.Exchange(ref downloadItem.CompletedLength, bytesWritten);
            if (await DownloadAsync(ver.BaseOperation, basePath, req.File, actonBase, downloadItem.Cts.Token))
            {
                if (!string.IsNullOrEmpty(ver.ShiftOperation))
                {
                    // Later parts add their bytes to the total so far, so progress only grows.
                    // Example: a 1000-byte base, then 200 shift bytes written, reports 1200.
                    var shiftOffset = Interlocked.Read(ref downloadItem.CompletedLength);
                    Action<long> actonShift = (bytesWritten) => Interlocked.Exchange(ref downloadItem.CompletedLength, shiftOffset + bytesWritten);
                    // Without a following delta, the shift result is the final file; otherwise it
                    // is written back to basePath so the delta applies on top of it.
                    var shiftDestination = string.IsNullOrEmpty(ver.DeltaOperation)
                        ? string.IsNullOrEmpty(req.Destination) ? req.File.Path : req.Destination
                        : basePath;
                    if (!await AppendDeltaAsync(ver.ShiftOperation, basePath, shiftDestination, req.File, actonShift, downloadItem.Cts.Token))
                    {
                        de.IsSucceded = false;
                        Logger.LogError($"Failed to append shift delta. File Name: {req.File.Name}");
                        return;
                    }
                }

                if (!string.IsNullOrEmpty(ver.DeltaOperation))
                {
                    var deltaOffset = Interlocked.Read(ref downloadItem.CompletedLength);
                    Action<long> onDelta = (bytesWritten) => Interlocked.Exchange(ref downloadItem.CompletedLength, deltaOffset + bytesWritten);
                    // The delta step always writes the final destination.
                    var deltaDestination = string.IsNullOrEmpty(req.Destination) ? req.File.Path : req.Destination;
                    if (!await AppendDeltaAsync(ver.DeltaOperation, basePath, deltaDestination, req.File, onDelta, downloadItem.Cts.Token))
                    {
                        de.IsSucceded = false;
                        Logger.LogError($"Failed to append delta. File Name: {req.File.Name}");
                        return;
                    }
                }
            }
            else
            {
                // A failed base download skips both shift and delta parts.
                de.IsSucceded = false;
                Logger.LogWarning($"Failed to download base file. Id:{req.File.Id} Version:{req.VersionNumber}");
                return;
            }
        }
        catch (Exception e)
        {
            de.IsSucceded = false;
            Logger.LogError(e, "Failed to download file. File Name: {BackupFileName}", req?.File?.Name);
        }
        finally
        {
            // remove from download list and dispose the cancellation token
            if (_downloadBag.TryRemove(req.File.Id, out var downloadContext))
            {
                downloadContext.Cts.Dispose();
            }

            // Uses the same destination fallback as the downloads, so the computed temporary paths
            // match the ones created above.
            CleanUp(req.File, string.IsNullOrEmpty(req.Destination) ? req.File.Path : req.Destination);

            if (de.IsSucceded)
            {
                Logger.LogInformation($"File download successful. File Name: {req.File.Name}");

                // if destination is revert file
                if (!string.IsNullOrWhiteSpace(req.Destination))
                {
                    // A ".revert" download updates the file record from the downloaded file, then
                    // replaces the target. Example: report.docx.revert is moved over report.docx.
                    // Any failure, even after the move, flips the event to failed.
                    if (Path.GetExtension(req.Destination)?.ToLowerInvariant() == ".revert")
                    {
                        try
                        {
                            // The file metadata is read before the move, while the file still has
                            // its .revert name.
                            var info = new System.IO.FileInfo(req.Destination);
                            var fileRepository = _fileRepositoryFactory();
                            req.File.SynchedAt = DateTime.Now;
                            req.File.CalculateHash();
                            req.File.ModifiedAt = info.LastWriteTime;
                            req.File.Length = info.Length;
                            var dest = req.Destination.Replace(".revert", "");
                            if (System.IO.File.Exists(dest))
                            {
                                System.IO.File.Delete(dest);
                            }

                            System.IO.File.Move(req.Destination,
                                dest);

                            // The repository's returned entity replaces the request's file, so the
                            // log line below uses the stored data.
                            req.File =
                                await fileRepository.UpdateAsync(req.File);

                            Logger.LogInformation($"File reverted: {req.File.Name}");
                        }
                        catch (Exception exceptionOnRevert)
                        {
                            de.IsSucceded = false;
                            Logger.LogError(exceptionOnRevert, "File revert failed! File Name: {BackupFileName}", req.File?.Name);
                        }
                    }
                }
            }
            else
            {
                // if the failed download targeted a revert file, remove the leftover revert file
                if (!string.IsNullOrWhiteSpace(req.Destination))
                {
                    if (Path.GetExtension(req.Destination)?.ToLowerInvariant() == ".revert")
                    {
                        if (System.IO.File.Exists(req.Destination))
                        {
                            try
                            {
                                System.IO.File.Delete(req.Destination);
                            }
                            catch (Exception exceptionOnClean)
                            {
                                Logger.LogError(exceptionOnClean, "Exception on failed file revert clean-up!");
                            }
                        }
                    }
                }
            }

            // Published for every handled request, successful or not, on the same download result
            // topic.
            await Context.Publisher.PublishAsync(de, _downloadTopic); // Broadcast download event.
        }
    }

    /// <summary>
    /// Email and database backups keep temporary parts in the destination's folder; all other types
    /// use the application temp folder. Example: file id 7 with "base" suffix and destination
    /// D:\b\x.pst becomes D:\b\7.base.
    /// </summary>
    private string CreateTempFilePath(ManagedFileSystemEntryType fileType, string fileName, string destination)
    {
        return fileType switch
        {
            _ when fileType.HasFlag(ManagedFileSystemEntryType.EmailBackup) || fileType == ManagedFileSystemEntryType.DatabaseBackup => Path.Join(Path.GetDirectoryName(destination), fileName),
            _ => Path.Join(IRuntimeInfo.TempFolderPathS, fileName),
        };
    }
    
    /// <summary>
    /// Downloads the part to "{Id}.delta", renames the base to "{basePath}.tmp" and merges both
    /// into destination. On a failed download or merge it returns false and leaves the temporary
    /// parts for CleanUp to remove.
    /// </summary>
    private async Task<bool> AppendDeltaAsync(string operationId, string basePath, string destination, DeltaFile file, Action<long>? onBytesWritten = null, CancellationToken ct = default)
    {
        var deltaPath = CreateTempFilePath(file.ManagedType, $"{file.Id}.delta", destination);
        if (!await DownloadAsync(operationId, deltaPath, file, onBytesWritten, ct))
        {
            Logger.LogWarning($"Failed to download delta file. Id:{file.Id} Operation:{operationId}");
            return false;
        }
        
        // The rename lets destination equal basePath, as in a shift that is followed by a delta,
        // without the merge reading and writing the same file.
        System.IO.File.Move(basePath, $"{basePath}.tmp");

        try
        {
            await _versionManager.CreateFileFromDeltaAsync($"{basePath}.tmp", deltaPath, destination);
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Cannot add delta to base.");
            return false;
        }

        // Temporary parts are removed right after a successful merge; CleanUp repeats the
        // deletions harmlessly.
        DeleteIfExist(deltaPath);
        DeleteIfExist($"{basePath}.tmp");
        
        return true;
    }
    
    /// <summary>
    /// Removes every temporary name the download steps can create: "{Id}.base", the "{Id}.base.tmp"
    /// rename made by AppendDeltaAsync, and "{Id}.delta".
    /// </summary>
    private void CleanUp(DeltaFile file, string destination)
    {
        var deltaPath = CreateTempFilePath(file.ManagedType, $"{file.Id}", destination);
        
        DeleteIfExist($"{deltaPath}.base");
        DeleteIfExist($"{deltaPath}.base.tmp");
        DeleteIfExist($"{deltaPath}.delta");
    }

    /// <summary>
    /// Errors are logged and not thrown, so cleanup in the handler's finally block continues to the
    /// event publish.
    /// </summary>
    private void DeleteIfExist(string path)
    {
        try
        {
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Cannot delete {FilesystemEntryPath}", path);
        }
    }

    #endregion Services

    #region Deferred

    /// <summary>
    /// Starts a USN backup run for the given files through the USN version manager, with any
    /// exception wrapped in the service response.
    /// </summary>
    public async Task<IServiceResponse<IDeferredVersionTask>> CreateDeferredVersionTaskAsync(
        IServiceRequest<IEnumerable<DeltaFile>> serviceRequest, CancellationToken ct = default)
    {
        return await TryServiceResponseAsync(
            async () => await _usnSqlVersionManager.InitializeUsnBackupAsync(serviceRequest.Data, ct));
    }

    /// <summary>
    /// Looks up a deferred version set by id; the synchronous result is wrapped as a completed
    /// task.
    /// </summary>
    public async Task<IServiceResponse<IDeferredVersionTask>> GetDeferredVersionTaskAsync(
        IServiceRequest<long> serviceRequest)
    {
        return await TryServiceResponse(() => _usnSqlVersionManager.GetDeferredVersionSet(serviceRequest.Data))
            .AsTaskResult();
    }

    #endregion

    /// <summary>
    /// Tracks one queued or running download. CompletedLength is a field rather than a property so
    /// Interlocked can take it by reference.
    /// </summary>
    private class DownloadItem
    {
        public CancellationTokenSource Cts { get; set; }

        public DownloadStatus Status { get; set; }

        public long CompletedLength;
    }
}
