/*
 * Creates backup versions of files through one of two version managers and serves version
 * downloads through a queue that runs up to ten downloads at once. Version creation runs as a
 * retrying activity. Each download is registered in a concurrent dictionary keyed by file id; the
 * status query, cancel call and queue handler all share that entry and its cancellation source.
 * The handler gets base, shift and delta operation ids from the cloud API that matches the file
 * type. It downloads the base, applies the shift and then the delta, deletes temp files, completes
 * ".revert" restores by replacing the original file, and publishes a download event. Downloads
 * block until StartAsync sets the pause event, and StopAsync blocks them again.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using System.Collections.Concurrent;
using System.Threading.Tasks.Dataflow;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service.Abstract;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.VersionManager.Components.VersionManagement;
using File = System.IO.File;

namespace Sytetor.Backup.Desktop.VersionManager.Services;

/// <summary>
/// Creates backup file versions by using appropriate backup strategy based on the file type and context.
/// </summary>
public class VersionManagementService : Interoperability.Base.Encapsulation.Service.ServiceBase<IVersionManagementContext>, IVersionManagementService
{
    /// <summary>
    /// One entry in _downloadBag: Cts cancels that file's download and Status is what
    /// QueryDownloadStatus reports while the download is not cancelled.
    /// </summary>
    private class DownloadItem
    {
        public CancellationTokenSource Cts { get; set; }
        public DownloadStatus Status { get; set; }
    }

    /// <summary>
    /// Used in the revert branch to get a repository instance for the UpdateAsync call.
    /// </summary>
    private readonly Func<IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long>> _fileRepositoryFactory;
    private readonly IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long> _fileRepo;
    private readonly IPstFileApiClient _pstFileApi;
    private readonly IDatabaseBackupFileApiClient _dbFileApiClient;
    private readonly Components.VersionManagement.IVersionManager _versionManager;
    private readonly Components.VersionManagement.IUsnSqlVersionManager _usnSqlVersionManager;
    private readonly IFileApiClient _fileApiClient;
    private readonly IFileDownloadService _downloadService;

    /// <summary>
    /// Starts unset, so queued downloads wait in DownloadAsync until StartAsync is called; the wait
    /// is synchronous and holds a queue worker thread.
    /// </summary>
    private readonly ManualResetEventSlim _pauseEvent = new(false);
    /// <summary>
    /// Keyed by file id. An entry lives from DownloadVersionAsync until the handler's finally block
    /// or CancelDownloadAsync removes it, so one file cannot be queued twice at once.
    /// </summary>
    private readonly ConcurrentDictionary<long, DownloadItem> _downloadBag = new();
    private readonly ActionBlock<DownloadVersionRequest> _downloadQueue;
    private readonly string _downloadTopic = TopicKeyStore.VersionManagementTopic.ToString();
    private readonly IConsumer<Interoperability.Domains.Synchronization.Models.SynchronizationEvent> _synchronizationEventConsumer;
    private readonly IFileExceptionHistoryService _fileExceptionHistoryService;
    private readonly Components.VersionManagement.ITalvoVelupVersionManager _talvoVelupVersionManager;

    public VersionManagementService(ILifetimeScope lifetimeScope, Func<IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long>> fileRepositoryFactory, IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long> fileRepo, IPstFileApiClient pstFileApi, IDatabaseBackupFileApiClient dbFileApiClient, Components.VersionManagement.IVersionManager versionManager, Components.VersionManagement.IUsnSqlVersionManager usnSqlVersionManager, IFileApiClient fileApiClient, IFileDownloadService downloadService, IFileExceptionHistoryService fileExceptionHistoryService, IConsumer<Interoperability.Domains.Synchronization.Models.SynchronizationEvent> synchronizationEventConsumer, Components.VersionManagement.ITalvoVelupVersionManager talvoVelupVersionManager) : base(lifetimeScope)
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

        // Each queued request runs HandleDownloadAsync, with at most ten running at once; no
        // bounded capacity is set, so sends are not held back by a full queue.
        _downloadQueue = new(HandleDownloadAsync, new ExecutionDataflowBlockOptions
        {
            MaxDegreeOfParallelism = 10
        });

        _synchronizationEventConsumer = synchronizationEventConsumer;
        _talvoVelupVersionManager = talvoVelupVersionManager;
    }

    public async Task<bool> StartAsync()
    {
        // The response from StartEventAsync is not checked; the pause event is set even if
        // starting the consumer failed.
        await StartEventAsync();

        _pauseEvent.Set();
        return true;
    }

    public Task<bool> StopAsync()
    {
        _pauseEvent.Reset();
        return Task.FromResult(true);
    }

    public async Task<IServiceResponse<bool>> StartEventAsync()
    {
        return await base.TryServiceResponseAsync(async () =>
        {
            // The consumer starts only when the account policy allows database backup and it is
            // not already running, so a repeated StartAsync does not subscribe twice.
            if (Context.Configuration.AccountPolicy.AllowDatabaseBackup && _synchronizationEventConsumer.Status != ComponentStatus.Running)
            {
                // Each synchronization event that carries a file Uuid finishes the matching USN
                // version execution; handler exceptions are logged here instead of reaching the
                // consumer.
                await _synchronizationEventConsumer.StartAsync(TopicKeyStore.SynchronizationTopic.ToString(), 1, async synchronizationEvent =>
                {
                    try
                    {
                        if (synchronizationEvent?.File?.Uuid is Guid uuid)
                            _usnSqlVersionManager.FinishVersionExecution(uuid);
                    }
                    catch (Exception exception)
                    {
                        Logger.LogError(exception, "USN Database backup upload result handling failed!");
                    }
                });
            }

            return true;
        });
    }

    /// <summary>
    /// Files of type USNBasedDatabase go to the USN SQL manager; every other versioning type uses
    /// the general version manager.
    /// </summary>
    private Components.VersionManagement.IVersionManager GetVersionManager(Interoperability.Domains.DataAccess.Model.File file)
    {
        if (file.FileVersioningType == FileVersioningType.USNBasedDatabase)
            return _usnSqlVersionManager;

        return _versionManager;
    }

    public async Task<IServiceResponse<VersionInfo>> CreateVersionAsync(IServiceRequest<Interoperability.Domains.DataAccess.Model.File> serviceRequest, CancellationToken ct = default)
    {
        // Holds the last exception seen by the resolve handler, so the response can carry it
        // together with whatever result the activity returns.
        Exception finalException = default;

        var result = await Context.ActivityExecutor.TryActivityAsync(async cancellationToken =>
        {
            // Cleared at the start of each attempt, so a success after a retried failure does not
            // report the earlier exception.
            finalException = default;
            return await GetVersionManager(serviceRequest.Data).CreateVersionAsync(serviceRequest.Data, cancellationToken);
        }, $"Create version > {serviceRequest.Data}", null, null, resolveResultHandlerAsync: async exception =>
        {
            // Read and access-denied failures, including the Turkish-language form of the
            // cloud-file message, are recorded in the file exception history before the retry
            // decision is made.
            if (
                exception is UnauthorizedAccessException ||
                exception.ContainsMessage("Unable to Read File") ||
                exception.ContainsMessage("Access to the path") ||
                exception.ContainsMessage("Access to the cloud file is denied") ||
                exception.ContainsMessage("Bulut dosyasına erişim engellendi")
            )
            {
                // A failure to write the history entry is logged and swallowed, so the retry or
                // complete decision below still runs.
                try
                {
                    await _fileExceptionHistoryService.CreateAsync(Context.MessageFactory.CreateServiceRequest(this, new FileExceptionHistory(serviceRequest.Data.Id, serviceRequest.Data.Path, exception.Message, FileExpcetionType.FileReadException)));
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "File access error logging failed!");
                }
            }

            finalException = exception;

            exception.Log("Version creation failed!", Logger, this);

            // Only an ActivityException with error code -40346 ends the activity as Complete;
            // every other exception, including the access failures above, is sent back for a
            // retry.
            if (finalException is not ActivityException logData || logData.ErrorCode != -40346L)
            {
                return new()
                {
                    SuggestedFlow = ActivityFlow.Retry,
                    Comments = "Retry should be performed for unrecognized exceptions."
                };
            }

            return new()
            {
                SuggestedFlow = ActivityFlow.Complete,
                Comments = "Invalid signature exceptions should be handled by applying an appropriate fix."
            };
        }, evaluationStrategyAsync: result =>
        {
            // A non-null version result counts as success; null is treated as an unsuccessful
            // attempt.
            return Task.FromResult(result != null);
        }, null, TimeSpan.FromDays(2), ct: ct);

        // When the activity gives up, the result may be null and finalException carries the last
        // failure.
        return Context.MessageFactory.CreateServiceResponse(this, result, finalException);
    }

    public async Task<IServiceResponse<bool>> DownloadVersionAsync(IServiceRequest<DownloadVersionRequest> serviceRequest)
    {
        // When the app is not running, the request is refused before any bag entry is created, so
        // nothing needs to be cleaned up.
        if (!IsRunning())
        {
            Logger.LogWarning($"Download event received and ignored as the application is in {Context.Runtime.Application.Status} status.");

            return Context.MessageFactory.CreateServiceResponse(
                sender: this,
                data: false,
                exception: Context.MessageFactory.CreateComponentException(this, $"Download request refused. App is {Context.Runtime.Application.Status}"));
        }

        // TryAdd refuses a second request for a file id that is already queued, so two handlers
        // never share one token source and the same temp files.
        if (!_downloadBag.TryAdd(serviceRequest.Data.File.Id, new()
        {
            Cts = new CancellationTokenSource(),
            Status = DownloadStatus.Queued
        }))
        {
            return Context.MessageFactory.CreateServiceResponse(
                sender: this,
                data: false,
                exception: Context.MessageFactory.CreateComponentException(this, $"Download request refused. File {serviceRequest.Data.File.Id} is already queued."));
        }

        // A true response means the request was queued, not that the file was downloaded; the
        // outcome comes later through the published download event.
        await _downloadQueue.SendAsync(serviceRequest.Data);

        return Context.MessageFactory.CreateServiceResponse(this, true);
    }

    /// <summary>
    /// Returns the enum default when the id has no entry, for example after the download finished
    /// or was cancelled and its entry was removed. A requested cancellation overrides the stored
    /// status.
    /// </summary>
    public Task<IServiceResponse<DownloadStatus>> QueryDownloadStatus(IServiceRequest<long> request)
    {
        DownloadStatus status = default;

        if (_downloadBag.TryGetValue(request.Data, out var bag))
        {
            status = bag.Cts.IsCancellationRequested ? DownloadStatus.Cancelled : bag.Status;
        }

        return Task.FromResult(Context.MessageFactory.CreateServiceResponse(this, status));
    }

    /// <summary>
    /// Removes the entry before cancelling, so the handler's finally block later finds no entry to
    /// remove or dispose, and status queries return the default value instead of Cancelled.
    /// </summary>
    public Task<IServiceResponse<bool>> CancelDownloadAsync(IServiceRequest<long> request)
    {
        bool success = false;

        if (_downloadBag.TryRemove(request.Data, out var bag))
        {
            success = true;
            bag.Cts.Cancel();
        }

        return Task.FromResult(Context.MessageFactory.CreateServiceResponse(this, success));
    }

    /// <summary>
    /// Blocks while paused, then builds the request through the download service's own object
    /// factory and returns only the service's bool result.
    /// </summary>
    private async Task<bool> DownloadAsync(string operationId, string destination, Interoperability.Domains.DataAccess.Model.File file, CancellationToken ct = default)
    {
        _pauseEvent.Wait();

        var downloadRequest = _downloadService.Context.ObjectFactory.CreateDownloadRequest(operationId, destination, file, ct: ct);

        var request = Context.MessageFactory.CreateServiceRequest(this, downloadRequest);

        var response = await _downloadService.DownloadFileAsync(request);

        return response.Data;
    }

    /// <summary>
    /// A missing CloudId is passed as -1, and a VersionNumber of zero or less calls the overload
    /// without a version. Any other managed type returns null, which makes the handler throw on
    /// ver.BaseOperation and report failure.
    /// </summary>
    private async Task<FileDownloadInfo?> GetDownloadInfoAsync(DownloadVersionRequest req)
    {
        return req.File.ManagedType switch
        {

            ManagedFileSystemEntryType.DatabaseBackupFile => (req.VersionNumber <= 0) ? await _dbFileApiClient.DownloadSqlFileAsync(req.File.CloudId.GetValueOrDefault(-1)) : await _dbFileApiClient.DownloadSqlFileAsync(req.File.CloudId.GetValueOrDefault(-1), req.VersionNumber),
            ManagedFileSystemEntryType.PstFile => req.VersionNumber <= 0 ? await _pstFileApi.DownloadPstFileAsync(req.File.CloudId.GetValueOrDefault(-1)) : await _pstFileApi.DownloadPstFileAsync(req.File.CloudId.GetValueOrDefault(-1), req.VersionNumber),
            ManagedFileSystemEntryType.FileSystemManaged => req.VersionNumber <= 0 ? await _fileApiClient.DownloadFileAsync(req.File) : await _fileApiClient.DownloadFileAsync(req.File, req.VersionNumber),
            _ => null
        };
    }

    private async Task HandleDownloadAsync(DownloadVersionRequest req)
    {
        // The event destination falls back to the file's own path. The event is published in the
        // finally block on every path, with IsSucceded reporting the outcome.
        var de = Context.EventFactory.CreateDownloadEvent(_downloadTopic, this, req.File, destination: req.Destination ?? req.File?.Path);

        try
        {
            // If the download was cancelled before this runs, the entry is gone and the indexer
            // throws KeyNotFoundException, which the catch below turns into a failed event.
            var downloadItem = _downloadBag[req.File.Id];
            downloadItem.Status = DownloadStatus.Proccessing;

            var ver = await GetDownloadInfoAsync(req);

            de.OperationId = ver.BaseOperation;

            // With no shift and no delta, the base is downloaded straight to the final path.
            // Otherwise it goes to a temp "{id}.base" path, for example file 42 of type
            // FileSystemManaged uses TempFolder/42.base.
            var basePath = string.IsNullOrEmpty(ver.DeltaOperation) && string.IsNullOrEmpty(ver.ShiftOperation) ? (string.IsNullOrEmpty(req.Destination) ? req.File.Path : req.Destination) : CreateTempFilePath(req.File.ManagedType, $"{req.File.Id}.base", string.IsNullOrEmpty(req.Destination) ? req.File.Path : req.Destination);

            // Creates the parent folder of the base path if it is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(basePath));

            var base_success = await DownloadAsync(ver.BaseOperation, basePath, req.File, downloadItem.Cts.Token);

            if (!base_success)
            {
                de.IsSucceded = false;

                Logger.LogWarning($"Failed to download base file. Id:{req.File.Id} Version:{req.VersionNumber}");

                return;
            }

            if (!string.IsNullOrEmpty(ver.ShiftOperation))
            {
                // If no delta follows, the shift writes the final file. Otherwise it writes back
                // to basePath; this works because AppendDeltaAsync first moves the base to ".tmp",
                // and the delta step then patches the shifted file.
                var destination = string.IsNullOrEmpty(ver.DeltaOperation) ? (string.IsNullOrEmpty(req.Destination) ? req.File.Path : req.Destination) : basePath;

                var shiftSuccess = await AppendDeltaAsync(ver.ShiftOperation, basePath, destination, req.File, downloadItem.Cts.Token);

                if (!shiftSuccess)
                {
                    de.IsSucceded = false;

                    Logger.LogError("Failed to append shift delta. File Name: " + req.File.Name);

                    return;
                }
            }

            // The delta always patches basePath, which may already hold the shifted file, into the
            // final destination.
            if (!string.IsNullOrEmpty(ver.DeltaOperation))
            {
                var destination = string.IsNullOrEmpty(req.Destination) ? req.File.Path : req.Destination;

                var res = await AppendDeltaAsync(ver.DeltaOperation, basePath, destination, req.File, downloadItem.Cts.Token);

                if (!res)
                {
                    de.IsSucceded = false;

                    Logger.LogError("Failed to append delta. File Name: " + req.File.Name);
                }
            }
        }
        catch (Exception ex)
        {
            de.IsSucceded = false;
            // Catches a missing bag entry, a null download info, and IO or patch exceptions that
            // escape AppendDeltaAsync.
            Logger.LogError(ex, "Failed to download file. File Name: {BackupFileName}", req?.File?.Name);
        }
        finally
        {
            // Removing the entry allows the same file id to be queued again. The token source is
            // disposed only if CancelDownloadAsync has not already removed the entry.
            if (_downloadBag.TryRemove(req.File.Id, out var bag))
                bag.Cts.Dispose();

            // Uses the same path rule as CreateTempFilePath to delete any .base, .base.tmp and
            // .delta files left after a failure.
            CleanUp(req.File, string.IsNullOrEmpty(req.Destination) ? req.File.Path : req.Destination);

            if (de.IsSucceded)
            {
                Logger.LogInformation("File download successful. File Name: " + req.File.Name);

                if (!string.IsNullOrWhiteSpace(req.Destination))
                {
                    // A ".revert" destination means the version was downloaded next to the live
                    // file; on success it replaces the original and the file record is updated.
                    if (Path.GetExtension(req.Destination)?.ToLowerInvariant() == ".revert")
                    {
                        try
                        {
                            var fi = new FileInfo(req.Destination);
                            var fileRepo = _fileRepositoryFactory();
                            // The metadata is read from the downloaded file before it is moved,
                            // then stored on the entity that is saved below.
                            req.File.SynchedAt = DateTime.Now;
                            req.File.CalculateHash();
                            req.File.ModifiedAt = fi.LastWriteTime;
                            req.File.Length = fi.Length;

                            // Removes every ".revert" occurrence in the path, not only the
                            // extension; "C:\d\a.txt.revert" becomes "C:\d\a.txt".
                            var originalPath = req.Destination.Replace(".revert", "");

                            // File.Move without overwrite throws if the target exists, so the
                            // current original is deleted first.
                            if (File.Exists(originalPath))
                                File.Delete(originalPath);

                            File.Move(req.Destination, originalPath);

                            // The saved entity returned by the repository replaces req.File.
                            req.File = await fileRepo.UpdateAsync(req.File);

                            Logger.LogInformation("File reverted: " + req.File.Name);
                        }
                        catch (Exception ex)
                        {
                            // Marks the event as failed. The else branch below is skipped here, so
                            // the ".revert" file is not deleted on this path.
                            de.IsSucceded = false;
                            Logger.LogError(ex, "File revert failed. File Name: {BackupFileName}", req.File?.Name);
                        }
                    }
                }
            }
            else
            {
                // After a failed download, a partial ".revert" file is removed so the original
                // file stays as it was.
                if (!string.IsNullOrWhiteSpace(req.Destination) && Path.GetExtension(req.Destination)?.ToLowerInvariant() == ".revert" && File.Exists(req.Destination))
                {
                    try
                    {
                        File.Delete(req.Destination);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "Exception on failed file revert clean-up!");
                    }
                }
            }

            // Publishing runs after cleanup and revert, so the event reflects a revert failure as
            // well.
            await Context.Publisher.PublishAsync(de, _downloadTopic);
        }
    }

    /// <summary>
    /// Temp files for PST and database backups go next to the destination; all other types go in
    /// the runtime temp folder. For example, destination D:\x\mail.pst and id 7 give D:\x\7.delta.
    /// </summary>
    private string CreateTempFilePath(ManagedFileSystemEntryType fileType, string fileName, string destination)
    {
        return fileType switch
        {
            ManagedFileSystemEntryType.PstFile or ManagedFileSystemEntryType.DatabaseBackupFile => Path.Join(Path.GetDirectoryName(destination), fileName),
            _ => Path.Join(IRuntimeInfo.TempFolderPathS, fileName)
        };
    }

    /// <summary>
    /// Downloads the delta to "{id}.delta" and renames the base to "{basePath}.tmp". It then has
    /// the general version manager build the destination from the two, even for USN files. On a
    /// patch failure it returns false and leaves the temp files for CleanUp.
    /// </summary>
    private async Task<bool> AppendDeltaAsync(string operationId, string basePath, string destination, Interoperability.Domains.DataAccess.Model.File file, CancellationToken ct)
    {
        var deltaPath = CreateTempFilePath(file.ManagedType, $"{file.Id}.delta", destination);

        var delta_success = await DownloadAsync(operationId, deltaPath, file, ct);

        if (!delta_success)
        {
            Logger.LogWarning($"Failed to download delta file. Id:{file.Id} Operation:{operationId}");

            return false;
        }

        // Throws if "{basePath}.tmp" already exists; that exception is caught by
        // HandleDownloadAsync rather than here.
        File.Move(basePath, basePath + ".tmp");

        try
        {
            await _versionManager.CreateFileFromDeltaAsync(basePath + ".tmp", deltaPath, destination);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Cannot add delta to base.");
            return false;
        }

        DeleteIfExist(deltaPath);
        DeleteIfExist(basePath + ".tmp");

        return true;
    }

    private void CleanUp(Interoperability.Domains.DataAccess.Model.File file, string destination)
    {
        var fileTempPath = CreateTempFilePath(file.ManagedType, $"{file.Id}", destination);

        DeleteIfExist(fileTempPath + ".base");
        DeleteIfExist(fileTempPath + ".base.tmp");
        DeleteIfExist(fileTempPath + ".delta");
    }

    /// <summary>
    /// Logs delete failures instead of throwing, so cleanup in the handler's finally block cannot
    /// prevent the event from being published.
    /// </summary>
    private void DeleteIfExist(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Cannot delete {FilesystemEntryPath}", path);
        }
    }

    /// <summary>
    /// Starts USN database backup for the given files; exceptions are turned into the service
    /// response by TryServiceResponseAsync.
    /// </summary>
    public async Task<IServiceResponse<IDeferredVersionTask>> CreateDeferredVersionTaskAsync(IServiceRequest<IEnumerable<Interoperability.Domains.DataAccess.Model.File>> serviceRequest, CancellationToken ct = default)
    {
        return await TryServiceResponseAsync(async () =>
        {
            return await _usnSqlVersionManager.InitializeUsnBackupAsync(serviceRequest.Data, ct);
        }, default);
    }

    /// <summary>
    /// A synchronous lookup of a deferred version set by id, wrapped in a completed task.
    /// </summary>
    public async Task<IServiceResponse<IDeferredVersionTask>> GetDeferredVersionTaskAsync(IServiceRequest<long> serviceRequest)
    {
        return await TryServiceResponse<IDeferredVersionTask>(() =>
        {
            return _usnSqlVersionManager.GetDeferredVersionSet(serviceRequest.Data);
        }, default).AsTaskResult();
    }
}
