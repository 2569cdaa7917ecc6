/*
 * Carries out an application maintenance request as stages gated on the cloud-side task status.
 * For a task not yet failed or completed, it persists the request and stops the application. It
 * then backs up the database, deletes duplicate index rows, rediscovers monitored roots, and
 * exports the Folder and File tables to CSV with sqlite3. It uploads a zip of those CSVs and a
 * statistics log, waits for cloud processing, and applies any folder or file resync list. The
 * status is re-read after each stage, so a restarted run skips stages the cloud has moved past. On
 * failure the database backup is restored.
 */
using MonitoringStatus = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Component.Management;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.RemoteManagement;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;

namespace Sytetor.Backup.Desktop.ApplicationManager.Component
{
    /// <summary>
    /// ManagementTask and the three counters are instance state written during a run, so
    /// overlapping runs on one instance would share them.
    /// </summary>
    public class MaintenanceSyncTaskHandler : ManagementTaskHandlerBase<IFolderBackupContext>
    {
        /// <summary>
        /// Dedupe counters written by DeleteDuplicatedIndexItemsAsync and DeleteFolder and appended
        /// as the first three lines of the statistics file. The files counter sums the rows removed
        /// by the Path delete and the CloudId delete.
        /// </summary>
        private int _numberOfDuplicatedFilesDeleted;
        private int _numberOfDuplicatedFoldersDeleted;
        /// <summary>
        /// Reset at the start of each dedupe pass and increased by every DeleteFolder call,
        /// including the recursive calls made for child folders.
        /// </summary>
        private int _numberOfDeletedFilesInDuplicatedFolders;

        private readonly IManagementTaskApiClient _managementTaskApiClient;
        /// <summary>
        /// Used only to read PhysicalDatabaseFilePath through dynamic, which resolves that member
        /// at run time on the concrete context type and throws if it is absent.
        /// </summary>
        private readonly DbContext _defaultDbContext;
        /// <summary>
        /// The injected repositories serve deletes, counts and raw SQL commands. The factory
        /// versions below are used inside ScopeAsync for the discovery queries.
        /// </summary>
        private readonly IDataEntityRepository<File, long> _fileRepository;
        private readonly IDataEntityRepository<Folder, long> _folderRepository;
        private readonly Func<IDataEntityRepository<File, long>> _fileRepositoryFactory;
        private readonly Func<IDataEntityRepository<Folder, long>> _folderRepositoryFactory;
        private readonly IRuntimeService _runtimeService;
        private readonly IDataAccessService _dataAccessService;
        private readonly IFileSystemDiscoveryService _fileSystemDiscoveryService;

        /// <summary>
        /// Fixed paths under the runtime temp folder. The statistics log is rebuilt each run, the
        /// two CSVs and the zip make up the upload, and these four are deleted in the finally block
        /// of HandleInternalAsync.
        /// </summary>
        private readonly string _statisticsFilePath = Path.Join(IRuntimeInfo.TempFolderPathS, "statistics.log");
        private readonly string _fileCsvPath = Path.Join(IRuntimeInfo.TempFolderPathS, "file.csv");
        private readonly string _folderCsvPath = Path.Join(IRuntimeInfo.TempFolderPathS, "folder.csv");
        private readonly string _zipFilePath = Path.Join(IRuntimeInfo.TempFolderPathS, "data.zip");
        /// <summary>
        /// Download targets for the cloud's resync lists, written and read by
        /// ProcessResyncRequestAsync. The finally block of HandleInternalAsync does not delete
        /// them.
        /// </summary>
        private readonly string _resyncRequestedFilesListPath = Path.Join(IRuntimeInfo.TempFolderPathS, "files_to_resync.csv");
        private readonly string _resyncRequestedFoldersListPath = Path.Join(IRuntimeInfo.TempFolderPathS, "folders_to_resync.csv");

        public MaintenanceSyncTaskHandler
        (
            ILifetimeScope lifetimeScope,
            IManagementTaskApiClient managementTaskApiClient,
            DbContext defaultDbContext,
            IDataEntityRepository<File, long> fileRepository,
            IDataEntityRepository<Folder, long> folderRepository,
            Func<IDataEntityRepository<File, long>> fileRepositoryFactory,
            Func<IDataEntityRepository<Folder, long>> folderRepositoryFactory,
            IRuntimeService runtimeService,
            IDataAccessService dataAccessService,
            IFileSystemDiscoveryService fileSystemDiscoveryService
        )
            : base(lifetimeScope)
        {
            _managementTaskApiClient = managementTaskApiClient;
            _defaultDbContext = defaultDbContext;
            _fileRepository = fileRepository;
            _folderRepository = folderRepository;
            _fileRepositoryFactory = fileRepositoryFactory;
            _folderRepositoryFactory = folderRepositoryFactory;
            _runtimeService = runtimeService;
            _fileSystemDiscoveryService = fileSystemDiscoveryService;
            _dataAccessService = dataAccessService;

            Name = "Maintenance Tasks Handler";
        }

        /// <summary>
        /// Set from the incoming request at the start of HandleInternalAsync and null when the
        /// request is not a ManagementTask. Every status read and report uses its RequestId, so it
        /// must be set before GetTaskStatus runs.
        /// </summary>
        private ManagementTask ManagementTask { get; set; }

        /// <summary>
        /// True only for the Application subject paired with the Maintenance action; any other pair
        /// returns false.
        /// </summary>
        public override bool CanHandle(ManagementTaskSubject managementTaskSubject, ManagementTaskAction managementTaskAction)
        {
            return managementTaskSubject == ManagementTaskSubject.Application &&
                   managementTaskAction == ManagementTaskAction.Maintenance;
        }

        protected override async Task<bool> HandleInternalAsync(ManagementTaskRequest request, CancellationToken cancellationToken)
        {
            // The cast to dynamic resolves PhysicalDatabaseFilePath at run time. The backup path
            // replaces each ".db" in the path, so C:\Data\index.db becomes
            // C:\Data\index_backup.db.
            var databaseFilePath = (string) ((dynamic) _defaultDbContext).PhysicalDatabaseFilePath.ToString();
            var databaseBackupFilePath = databaseFilePath.Replace(".db", "_backup.db");

            ManagementTask = request as ManagementTask;

            // Example of stage gating: a request found at AgentHandlingSucceeded skips the start
            // report, the export and the upload, and goes straight to the wait loop.
            try
            {
                // AgentHandlingFailed, CloudHandlingFailed and Completed tasks are only removed from persistence.
                // The app is not stopped or restarted for them.
                var currentTaskStatus = await GetTaskStatus();

                if (currentTaskStatus == MaintenanceTaskStatus.AgentHandlingFailed ||
                    currentTaskStatus == MaintenanceTaskStatus.CloudHandlingFailed)
                {
                    Logger.LogDebug("Skipping execution of failed maintenance task: {ManagementTask}", ManagementTask.ToString());

                    await DepersistRequestAsync(ManagementTask);

                    // Returning from inside the try still runs the finally block, which deletes
                    // the temp files and calls DepersistRequestAsync again. The app-start request
                    // after the try is not reached on this path.
                    return true;                    
                }

                if (currentTaskStatus == MaintenanceTaskStatus.Completed)
                {
                    Logger.LogDebug("Skipping execution of completed maintenance task: {ManagementTask}", ManagementTask.ToString());

                    await DepersistRequestAsync(ManagementTask);

                    return true;
                }

                Logger.LogDebug("Maintenance task execution started: {ManagementTask}", ManagementTask.ToString());

                Logger.LogDebug("Saving maintenance request information in case of service restart..");

                // The request is persisted before the application is stopped, so a service restart
                // mid-maintenance can find the request again. The matching DepersistRequestAsync
                // call is in the finally block.
                await PersistRequestAsync(ManagementTask);

                Logger.LogDebug("Maintenance request information is saved..");

                // Like the other stages, the stop runs under TryAsync with three retries five
                // seconds apart. ThrowIfNot turns a final false into an exception, which sends
                // control to the catch block.
                Logger.LogDebug("Stopping application to perform a maintenance task.");

                (await new Func<Task<bool>>(RequestAppStopAsync)
                    .TryAsync(options =>
                        {
                            options.RetryCount = 3;
                            options.RetryInterval = TimeSpan.FromSeconds(5);
                        }))
                    .ThrowIfNot(true, "Unable to stop application!");

                // Only a Pending task reports AgentHandlingInprogress. The status is then read again because the
                // later stages key off the cloud's answer, not the value reported here.
                if (currentTaskStatus == MaintenanceTaskStatus.Pending)
                {
                    Logger.LogDebug("Reporting the task start to the cloud..");

                    (await new Func<Task<bool>>(ReportTaskStartAsync)
                        .TryAsync(options =>
                            {
                                options.RetryCount = 3;
                                options.RetryInterval = TimeSpan.FromSeconds(5);
                                options.ExceptionHandler = (exception, tryNumber) =>
                                {
                                    Logger.LogError(exception, "\"Reporting the task start to the cloud failed!");
                                };
                            }))
                        .ThrowIfNot(true, "Unable to report the start of the maintenance task to the cloud!");

                    currentTaskStatus = await GetTaskStatus();
                }

                // AgentHandlingInprogress, AgentUploadInprogress and CloudHandlingInprogress all re-enter this
                // stage. That is why the backup copy below is guarded by an existence check.
                if (currentTaskStatus == MaintenanceTaskStatus.AgentUploadInprogress ||
                    currentTaskStatus == MaintenanceTaskStatus.AgentHandlingInprogress || 
                    currentTaskStatus == MaintenanceTaskStatus.CloudHandlingInprogress)
                {
                    // The database files are locked before the backup. CommitJournalChangesAsync
                    // is called right before File.Copy, so the copy is taken after the journal
                    // commit.
                    await _dataAccessService.LockDatabaseFilesAsync(Context.MessageFactory.CreateServiceRequest(this));

                    // An existing backup is kept, not overwritten. A re-entered run therefore
                    // keeps the copy made before the first dedupe, and a restore returns to that
                    // state.
                    if (!System.IO.File.Exists(databaseBackupFilePath))
                    {
                        Logger.LogDebug("Backing the database file up..");
                        
                        await _dataAccessService.CommitJournalChangesAsync(Context.MessageFactory.CreateServiceRequest(this));
                        System.IO.File.Copy(databaseFilePath, databaseBackupFilePath, true);
                        
                        Logger.LogDebug("The database file is backed up.");
                    }

                    // The dedupe and discovery steps append to the statistics file. Deleting it
                    // first stops a re-entered run from stacking a second set of lines onto the
                    // first.
                    if (System.IO.File.Exists(_statisticsFilePath))
                    {
                        System.IO.File.Delete(_statisticsFilePath);

                        Logger.LogDebug("Existing statistics file deleted.");
                    }

                    // Dedupe runs before discovery, so discovery and both statistics blocks see
                    // the index with duplicates already removed.
                    Logger.LogDebug("Processing duplicated file and folder entries..");

                    (await new Func<Task<bool>>(DeleteDuplicatedIndexItemsAsync)
                        .TryAsync(options =>
                            {
                                options.RetryCount = 3;
                                options.RetryInterval = TimeSpan.FromSeconds(5);
                                options.ExceptionHandler = (exception, tryNumber) =>
                                {
                                    Logger.LogError(exception, "Processing duplicated file and folder entries failed!");                                    
                                };
                            }))
                        .ThrowIfNot(true, "Unable to process duplicated file and folder entries!");

                    // DiscoverFoldersAsync can return false only through a false
                    // DiscoverFolderAsync result. In the shown code DiscoverFolderAsync returns
                    // true or throws, so failures here arrive as exceptions.
                    Logger.LogDebug("Discovering monitored folders..");

                    (await new Func<Task<bool>>(DiscoverFoldersAsync)
                        .TryAsync(options =>
                            {
                                options.RetryCount = 3;
                                options.RetryInterval = TimeSpan.FromSeconds(5);
                                options.ExceptionHandler = (exception, tryNumber) =>
                                {
                                    Logger.LogError(exception, "Discovery of monitored folders failed!");                                    
                                };
                            }))
                        .ThrowIfNot(true, "Unable to discover monitored folders!");

                    Logger.LogDebug("Discovery of monitored folders completed.");

                    // Only File rows with ManagedType 32 are exported. The explicit column list
                    // keeps the CSV layout fixed no matter what other columns the table has.
                    var fileTableExportQuery = $"select Id, Hash, VersionNumber, Name, Path, Extension, Length, Type, CreatedAt, ModifiedAt, DeletedAt,\r\n" +
                                               $"        ManagedType, MonitoringStatus, PersistencyStatus, SynchronizationStatus,\r\n" +
                                               $"        CloudId, SynchedAt, ParentId, MonitoredFolderId, VersionLimitingLevel,\r\n" +
                                               $"        SignatureId, SignatureHash, LastBaseSignatureHash, FileVersioningType, Uuid from File where ManagedType = 32;";

                    // Every Folder row is exported, with a constant 0 selected as Length.
                    // IsPolicyFolder, IsKnownFolder and IsServiceFolder stand where the File
                    // export has its file-only columns.
                    var folderTableExportQuery = $"select Id, IsPolicyFolder, IsKnownFolder, Name, Path, 0 Length, Type, CreatedAt, ModifiedAt, DeletedAt,\r\n" +
                                                 $"        ManagedType, MonitoringStatus, PersistencyStatus, SynchronizationStatus, CloudId, SynchedAt,\r\n" +
                                                 $"        ParentId, MonitoredFolderId, IsServiceFolder from Folder;";

                    Logger.LogDebug("Exporting Folders table.");

                    // Folders are exported before files. Each export writes "<TableName>.csv" in
                    // the runtime temp folder, for example Folder.csv.
                    await ExportTableAsync(databaseFilePath, "Folder", folderTableExportQuery);

                    Logger.LogDebug("Exporting Files table.");
                    
                    await ExportTableAsync(databaseFilePath, "File", fileTableExportQuery);

                    // Sending AgentUploadInprogress marks the export as done. The status is then
                    // re-read, so whether the upload stage runs depends on the cloud's answer.
                    Logger.LogDebug("Reporting successful task execution..");
                    
                    (await new Func<Task<bool>>(ReportTaskSuccessAsync)
                        .TryAsync(options =>
                            {
                                options.RetryCount = 3;
                                options.RetryInterval = TimeSpan.FromSeconds(5);
                                options.ExceptionHandler = (exception, tryNumber) =>
                                {
                                    Logger.LogError(exception, "Successful task execution report failed!");                                    
                                };
                            }))
                        .ThrowIfNot(true, "Unable to report successful task execution!");

                    currentTaskStatus = await GetTaskStatus();
                }

                // AgentUploadInprogress is the status sent after a successful export, so
                // reaching it means the CSVs and statistics are ready to archive.
                if (currentTaskStatus == MaintenanceTaskStatus.AgentUploadInprogress || 
                    currentTaskStatus == MaintenanceTaskStatus.CloudHandlingInprogress)
                {
                    // The stage succeeds only if UploadResultsAsync returns true, which is the
                    // upload client's result. A false upload fails the stage through ThrowIfNot
                    // after the retries.
                    Logger.LogDebug("Performing archive and upload of the local data..");

                    (await new Func<Task<bool>>(UploadResultsAsync)
                        .TryAsync(options =>
                        {
                            options.RetryCount = 3;
                            options.RetryInterval = TimeSpan.FromSeconds(5);
                            options.ExceptionHandler = (exception, tryNumber) =>
                            {
                                Logger.LogError(exception, "Local data archiving and upload failed!");
                            };
                        }))
                        .ThrowIfNot(true, "Unable to create or upload local data archive!");

                    currentTaskStatus = await GetTaskStatus();
                }

                // The loop ends as soon as the status leaves these two values. For example, if
                // CloudRequiresFilesResync appears on the third poll, the loop ends about three
                // minutes in.
                if (currentTaskStatus == MaintenanceTaskStatus.CloudHandlingInprogress || 
                    currentTaskStatus == MaintenanceTaskStatus.AgentHandlingSucceeded)
                {
                    Logger.LogDebug("Waiting for cloud-side activities to be finished..");

                    // Polling once a minute for at most six hours gives up to about 360 status
                    // reads, each with its own retries inside GetTaskStatus.
                    var stopWatch = new Stopwatch();

                    stopWatch.Start();

                    var timeout = TimeSpan.FromHours(6);

                    // If the 6 hours run out while the status is still CloudHandlingInprogress or
                    // RescheduleMaintenance, no branch below matches. The final else then throws,
                    // and that path skips the failure report.
                    while (stopWatch.Elapsed < timeout && (currentTaskStatus == MaintenanceTaskStatus.CloudHandlingInprogress || currentTaskStatus == MaintenanceTaskStatus.AgentHandlingSucceeded))
                    {
                        // The delay observes the cancellation token. Cancellation therefore throws
                        // here, and the catch block handles it like any other failure.
                        await Task.Delay(60 * 1000, cancellationToken);

                        currentTaskStatus = await GetTaskStatus();
                    }

                    stopWatch.Stop();
                }

                // CloudRequiresFilesAndFoldersResync runs both resync passes, folders first and files second.
                if (currentTaskStatus == MaintenanceTaskStatus.CloudRequiresFoldersResync ||
                    currentTaskStatus == MaintenanceTaskStatus.CloudRequiresFilesAndFoldersResync)
                {
                    Logger.LogDebug("Cloud requires some folders to be re-synched..");

                    (await new Func<Task<bool>>(() => ProcessResyncRequestAsync(MaintenanceTaskResyncItemType.Folder))
                        .TryAsync(options =>
                            {
                                options.RetryCount = 3;
                                options.RetryInterval = TimeSpan.FromSeconds(5);
                                options.ExceptionHandler = (exception, tryNumber) =>
                                {
                                    Logger.LogError(exception, "Resync requested folders processing failed!");
                                };
                            }))
                        .ThrowIfNot(true, "Unable to process resync requested folders!");
                }

                if (currentTaskStatus == MaintenanceTaskStatus.CloudRequiresFilesResync || 
                    currentTaskStatus == MaintenanceTaskStatus.CloudRequiresFilesAndFoldersResync)
                {
                    Logger.LogDebug("Cloud requires some files to be re-synched..");

                    (await new Func<Task<bool>>(() => ProcessResyncRequestAsync(MaintenanceTaskResyncItemType.File))
                        .TryAsync(options =>
                            {
                                options.RetryCount = 3;
                                options.RetryInterval = TimeSpan.FromSeconds(5);
                                options.ExceptionHandler = (exception, tryNumber) =>
                                {
                                    Logger.LogError(exception, "Resync requested files processing failed!");
                                };
                            }))
                        .ThrowIfNot(true, "Unable to process resync requested files!");
                }

                // Completion is reported for plain success and for every resync outcome. This
                // report's result is not passed to ThrowIfNot, so a failed completion report does
                // not enter the catch block.
                if (currentTaskStatus == MaintenanceTaskStatus.CloudHandlingSucceeded ||
                    currentTaskStatus == MaintenanceTaskStatus.CloudRequiresFilesResync ||
                    currentTaskStatus == MaintenanceTaskStatus.CloudRequiresFoldersResync ||
                    currentTaskStatus == MaintenanceTaskStatus.CloudRequiresFilesAndFoldersResync)
                {
                    Logger.LogDebug("Reporting task completion..");

                    await new Func<Task<bool>>(ReportTaskCompletionAsync)
                        .TryAsync(options =>
                            {
                                options.RetryCount = 3;
                                options.RetryInterval = TimeSpan.FromSeconds(5);
                                options.ExceptionHandler = (exception, tryNumber) =>
                                {
                                    Logger.LogError(exception, "Completed task execution report failed!");                                    
                                };
                            });

                    // The copy step skips when the backup file exists. Deleting it here lets the
                    // next maintenance run take a fresh backup.
                    if (System.IO.File.Exists(databaseBackupFilePath))
                    {
                        System.IO.File.Delete(databaseBackupFilePath);
                    }
                }
                else
                {
                    // The catch block matches this message by its prefix to skip the failure
                    // report. Changing either string without the other breaks that match.
                    throw new Exception($"The task status is not of these: {MaintenanceTaskStatus.CloudHandlingSucceeded}, {MaintenanceTaskStatus.CloudRequiresFilesResync}, {MaintenanceTaskStatus.CloudRequiresFoldersResync}, {MaintenanceTaskStatus.CloudRequiresFilesAndFoldersResync}..");
                }
            }
            catch (Exception exception)
            {
                // Counts restore retries after the first attempt. If every attempt fails,
                // RestoreDatabaseAsync runs once, then again at tries 1, 2 and 3 after 30-second
                // waits: four calls in all. The loop stops when the counter reaches 4.
                var databaseFilesRestoreTry = 0;

                Logger.LogError(exception, "Maintenance task execution failed!");

                // A restore depends only on the backup file existing. That file can also be one
                // left by an earlier interrupted run, when this run failed before reaching its own
                // copy step.
                if (System.IO.File.Exists(databaseBackupFilePath))
                {
                    Logger.LogDebug("Preparing for a data restore..");

                    var databaseRestored = await RestoreDatabaseAsync();

                    while (!databaseRestored && ++databaseFilesRestoreTry <= 3)
                    {
                        Logger.LogDebug("Retrying database restore in 30 seconds {DatabaseFilesRestoreTry}/3!", databaseFilesRestoreTry);

                        await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);

                        databaseRestored = await RestoreDatabaseAsync();
                    }
                }

                // A status mismatch skips the failure report and leaves the cloud status as it
                // was. Every other exception reports AgentHandlingFailed, and that report's result
                // is not checked.
                if (!exception.Message.StartsWith("The task status is not of these:"))
                {
                    Logger.LogDebug("Reporting unsuccessful task execution..");

                    await new Func<Task<bool>>(ReportTaskFailureAsync)
                        .TryAsync(options =>
                        {
                            options.RetryCount = 3;
                            options.RetryInterval = TimeSpan.FromSeconds(5);
                            options.ExceptionHandler = (innerException, tryNumber) =>
                            {
                                Logger.LogError(innerException, "Unsuccessful task execution report failed!");                                
                            };
                        });
                }
            }
            finally
            {
                // This cleanup runs on success, on failure and on both early returns. The resync
                // list downloads and the database backup are left in place.
                if (System.IO.File.Exists(_fileCsvPath))
                {
                    System.IO.File.Delete(_fileCsvPath);
                }

                if (System.IO.File.Exists(_folderCsvPath))
                {
                    System.IO.File.Delete(_folderCsvPath);
                }

                if (System.IO.File.Exists(_statisticsFilePath))
                {
                    System.IO.File.Delete(_statisticsFilePath);
                }

                if (System.IO.File.Exists(_zipFilePath))
                {
                    System.IO.File.Delete(_zipFilePath);
                }

                // After this point an interrupted run is no longer picked up again, whatever the
                // outcome was.
                await DepersistRequestAsync(ManagementTask);
            }

            // The catch block does not rethrow, so the method reaches this point and returns true
            // after a handled failure too. A start request that still fails after its retries
            // throws through ThrowIfNot.
            Logger.LogDebug("Starting application after maintenance task execution..");

            (await new Func<Task<bool>>(RequestAppStartAsync)
                .TryAsync(options =>
                    {
                        options.RetryCount = 3;
                        options.RetryInterval = TimeSpan.FromSeconds(5);
                    }))
                .ThrowIfNot(true, "Unable to start application!");

            return true;

            #region Handler Methods

            // These local functions use the enclosing method's databaseBackupFilePath and the
            // ManagementTask property. The stop request gives StoppedDueServiceMaintenance as the
            // status. Success needs both IsSuccessful and a true Data.
            async Task<bool> RequestAppStopAsync()
            {
                var request = _runtimeService.Context.MessageFactory.CreateServiceRequest(this, new ApplicationStopRequest(ApplicationStatus.StoppedDueServiceMaintenance));

                var appStopResponse = await _runtimeService.StopApplicationAsync(request);

                return appStopResponse.IsSuccessful && appStopResponse.Data;
            }

            async Task<bool> RequestAppStartAsync()
            {
                // Requests the Running status. Success again needs IsSuccessful and a true Data in
                // the response.
                var request = _runtimeService.Context.MessageFactory.CreateServiceRequest<ApplicationStatus?>(this, ApplicationStatus.Running);

                var appStopResponse = await _runtimeService.StartApplicationAsync(request);

                return appStopResponse.IsSuccessful && appStopResponse.Data;
            }

            // Each report helper returns the client's boolean unchanged, so the caller decides
            // through ThrowIfNot whether a false aborts the run. This one sends
            // AgentHandlingInprogress.
            async Task<bool> ReportTaskStartAsync()
            {
                var maintenanceTaskReportResult = await _managementTaskApiClient.ReportMaintenanceTaskStatusAsync(ManagementTask.RequestId, MaintenanceTaskStatus.AgentHandlingInprogress);

                return maintenanceTaskReportResult;
            }

            async Task<bool> ReportTaskSuccessAsync()
            {
                Logger.LogDebug("Reporting successful maintenance task execution..");

                // AgentUploadInprogress is one of the statuses that let the upload stage in
                // HandleInternalAsync run.
                var maintenanceTaskReportResult = await _managementTaskApiClient.ReportMaintenanceTaskStatusAsync(ManagementTask.RequestId, MaintenanceTaskStatus.AgentUploadInprogress);

                return maintenanceTaskReportResult;
            }

            async Task<bool> ReportTaskCompletionAsync()
            {
                var maintenanceTaskReportResult = await _managementTaskApiClient.ReportMaintenanceTaskStatusAsync(ManagementTask.RequestId, MaintenanceTaskStatus.Completed);

                return maintenanceTaskReportResult;
            }

            async Task<bool> ReportTaskFailureAsync()
            {
                Logger.LogDebug("Reporting unsuccessful maintenance task execution..");

                // On a later run, AgentHandlingFailed makes HandleInternalAsync depersist the
                // request and return without doing any work.
                var maintenanceTaskReportResult = await _managementTaskApiClient.ReportMaintenanceTaskStatusAsync(ManagementTask.RequestId, MaintenanceTaskStatus.AgentHandlingFailed);

                return maintenanceTaskReportResult;
            }

            // Returns true only when the service reports success, a true Data and no exception. A
            // thrown error is logged and turned into false, so the retry loop in the catch block
            // keeps going instead of ending.
            async Task<bool> RestoreDatabaseAsync()
            {
                try
                {
                    Logger.LogDebug("Restoring the original database files..");

                    var restoreResult = await _dataAccessService.RestoreDataFromFileAsync(Context.MessageFactory.CreateServiceRequest(this, databaseBackupFilePath));

                    if (restoreResult.IsSuccessful &&
                        restoreResult.Data &&
                        restoreResult.Exception == null)
                    {
                        Logger.LogDebug("Original database has been restored.");

                        return true;
                    }

                    return false;
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "Database restore failed!");

                    return false;
                }
            }

            #endregion
        }

        /// <summary>
        /// Reads the cloud-side status for the current RequestId under TryAsync with three retries
        /// five seconds apart. The result goes through ThrowIf against null before Value is read.
        /// </summary>
        private async Task<MaintenanceTaskStatus> GetTaskStatus()
        {
            var taskStatus = await new Func<Task<MaintenanceTaskStatus?>>(async () =>
                        {
                            var response = await _managementTaskApiClient.GetMaintenanceTaskStatusAsync(ManagementTask.RequestId);

                            return response;
                        })
                    .TryAsync(options =>
                        {
                            options.RetryCount = 3;
                            options.RetryInterval = TimeSpan.FromSeconds(5);
                            options.ExceptionHandler = (exception, tryNumber) =>
                            {
                                Logger.LogError(exception, "Cloud-side task status check failed!");                                    
                            };
                        });

            taskStatus.ThrowIf(null, "Unable to check cloud-side status of the task!");

            Logger.LogDebug("Current task status is {TaskStatus}", taskStatus);

            return taskStatus.Value;
        }

        /// <summary>
        /// Removes every copy of a duplicated file row, not all but one: three rows sharing a Path
        /// all go, adding 3 to the count. Rows with a null CloudId group together in the subquery,
        /// but NULL never matches IN, so the second delete keeps them.
        /// </summary>
        private async Task<bool> DeleteDuplicatedIndexItemsAsync()
        {
            Logger.LogDebug("Deleting duplicate file entries..");

            _numberOfDeletedFilesInDuplicatedFolders = 0;

            var sqlExecuted = await _fileRepository.ExecuteSqlCommandAsync("delete from File where Path in (select Path from File group by Path having count() > 1);");

            _numberOfDuplicatedFilesDeleted = sqlExecuted;

            sqlExecuted = await _fileRepository.ExecuteSqlCommandAsync("delete from File where CloudId in (select CloudId from File group by CloudId having count() > 1);");

            _numberOfDuplicatedFilesDeleted += sqlExecuted;

            // The folder snapshot is taken once and never refreshed. DeleteFolder re-reads each id
            // and skips folders already gone. A result that is not an IList is replaced by an
            // empty list, and then no folder is deleted.
            var fullSetOfFolders = (await _folderRepository.GetAllAsync()) as IList<Folder> ?? new List<Folder>();

            Logger.LogDebug("Finding folders duplicated by path..");

            // Every member of a Path group with more than one row is selected. For example, two
            // rows at D:\Work are both deleted, along with their files and child folders.
            var foldersDuplicatedByPath = fullSetOfFolders.GroupBy(folder => folder.Path)
                .Where(group => group.Count() > 1)
                .SelectMany(group => group)
                .ToList();

            Logger.LogDebug("Deleting folders duplicated by path..");

            foreach (var tempFolder in foldersDuplicatedByPath)
            {
                await DeleteFolder(tempFolder.Id, fullSetOfFolders);
            }

            Logger.LogDebug("Finding folders duplicated by cloudId..");

            // Folders without a CloudId are filtered out before grouping, so null values never
            // form a duplicate group here.
            var foldersDuplicatedByCloudId = fullSetOfFolders.Where(folder => folder.CloudId.HasValue).GroupBy(folder => folder.CloudId)
                .Where(group => group.Count() > 1)
                .SelectMany(group => group)
                .ToList();

            Logger.LogDebug("Deleting folders duplicated by cloudId..");

            foreach (var tempFolder in foldersDuplicatedByCloudId)
            {
                await DeleteFolder(tempFolder.Id, fullSetOfFolders);
            }

            // Example: four folders duplicated by path and three by CloudId, one of which is also
            // among the four, give 4 + 2 = 6. Except compares the Folder objects from the same
            // snapshot. Child folders removed through recursion are not counted.
            _numberOfDuplicatedFoldersDeleted = foldersDuplicatedByPath.Count + foldersDuplicatedByCloudId.Except(foldersDuplicatedByPath).Count();

            // In the interpolated parts the doubled braces become single braces. All three names
            // therefore stay logging placeholders, filled in order by the three arguments.
            Logger.LogDebug("Duplicate file and folder entries deleted: " +
                            "\n\tNumber of duplicate folders deleted: {NumberOfDuplicatedFoldersDeleted} " +
                            $"\n\tNumber of duplicate files deleted in duplicate folders: {{NumberOfDeletedFilesInDuplicatedFolders}} " +
                            $"\n\tNumber of duplicate files deleted: {{NumberOfDuplicatedFilesDeleted}}",
                _numberOfDuplicatedFoldersDeleted, _numberOfDeletedFilesInDuplicatedFolders, _numberOfDuplicatedFilesDeleted);

            // These three dedupe lines come first in the file; DiscoverFoldersAsync appends its
            // seven count lines after them.
            await System.IO.File.AppendAllLinesAsync(_statisticsFilePath, new[]
            {
                $"NumberOfDuplicatedFoldersDeleted: {_numberOfDuplicatedFoldersDeleted}",
                $"NumberOfFilesDeletedInDuplicatedFolders: {_numberOfDeletedFilesInDuplicatedFolders}",
                $"NumberOfDuplicatedFilesDeleted: {_numberOfDuplicatedFilesDeleted}",
            });

            return true;
        }

        /// <summary>
        /// Deletes depth-first: the folder's files by ParentId, then each child folder found in the
        /// snapshot, then the folder row itself. The result is the repository's delete result for
        /// this folder, and child call results are discarded. A folder that is already missing
        /// returns true without changing anything.
        /// </summary>
        private async Task<bool> DeleteFolder(long id, IList<Folder> fullSetOfFolders)
        {
            var folderEntity = await _folderRepository.GetAsync(id);

            if (folderEntity == null)
            {
                return true;
            }

            // id is a long, so interpolation puts a plain number into the SQL text.
            var sqlExecuted = await _fileRepository.ExecuteSqlCommandAsync($"delete from File where ParentId = {id};");

            _numberOfDeletedFilesInDuplicatedFolders += sqlExecuted;

            var childrenFolders = fullSetOfFolders.Where(folder => folder.ParentId == id);

            foreach (var childFolder in childrenFolders)
            {
                await DeleteFolder(childFolder.Id, fullSetOfFolders);
            }

            return await _folderRepository.DeleteAsync(id);
        }

        /// <summary>
        /// Discovers each monitored root, meaning a folder that is Monitored and MonitoredRoot with
        /// no parent and no DeletedAt. It then appends seven count lines to the statistics file.
        /// </summary>
        private async Task<bool> DiscoverFoldersAsync()
        {
            // Starts true and is ANDed with each discovery result, so one false would make the
            // whole method return false.
            var forcePrecedence = true;

            try
            {
                Logger.LogDebug("Getting the list of the monitored folders..");

                // The roots are read through a factory repository and materialised with ToList
                // inside the ScopeAsync callback.
                var monitoredRootFolders = (await _folderRepositoryFactory.ScopeAsync(async repository =>

                        (await repository.QueryLazyAsync(f =>
                            f.MonitoringStatus == MonitoringStatus.Monitored &&
                            f.ManagedType == ManagedFileSystemEntryType.MonitoredRoot &&
                            f.ParentId == null && f.DeletedAt == null)).ToList()
                ))
                .ToList();
                
                Logger.LogDebug("Number of monitored root folders is {Count}", monitoredRootFolders.Count);

                foreach (var folder in monitoredRootFolders)
                {
                    var monitoredFolder = Context.ObjectFactory.CreateMonitoredFolder(folder);

                    // A root counts as related when the workspace path is set and HasRelationTo
                    // reports Parent, Sibling or Child. With a blank workspace path, no root is
                    // related.
                    var isRelatedToWorkspace = !string.IsNullOrWhiteSpace(Context.Runtime.OrganizationWorkspacePath) && 
                        folder.Path.HasRelationTo(Context.Runtime.OrganizationWorkspacePath, out var relationship) && 
                        (relationship is FileSystemEntry.FilesystemEntryRelationship.Parent ||
                         relationship is FileSystemEntry.FilesystemEntryRelationship.Sibling ||
                         relationship is FileSystemEntry.FilesystemEntryRelationship.Child);

                    // LocalUser roots and roots unrelated to the workspace are discovered. The
                    // else branch is reached only for a workspace-related root of another origin,
                    // so it logs the workspace message and discovers nothing.
                    if (monitoredFolder.Origin == AssetOrigin.LocalUser || !isRelatedToWorkspace)
                    {
                        var relatedFolderDiscoveryResult = await DiscoverFolderAsync(monitoredFolder);

                        forcePrecedence = forcePrecedence && relatedFolderDiscoveryResult;
                    }                    
                    else if (!Directory.Exists(folder.Path) || isRelatedToWorkspace)
                    {
                        Logger.LogDebug(isRelatedToWorkspace
                                ? "Removing monitored folder: {FolderPath}, Case: Monitoring of the workspace directories of {OrganizationName} apps is disallowed!"
                                : "Removing monitored folder: {Folderpath}, Case: Unable to monitor the folder!",
                            folder.Path, Context.Runtime.Configuration.OrganizationName);
                    }
                }

                Logger.LogDebug("Generating monitoring statistics..");

                // These counts run through the injected repositories after discovery. Folders
                // split into monitored, not monitored and deleted. The active, deleted and
                // over-length file counts all require MonitoredChild.
                var activeMonitoredFolders = await _folderRepository.CountAsync(f =>
                    f.MonitoringStatus == MonitoringStatus.Monitored && 
                    f.DeletedAt == null);

                var notMonitoredFolders = await _folderRepository.CountAsync(f =>
                    f.MonitoringStatus != MonitoringStatus.Monitored && 
                    f.DeletedAt == null);

                var deletedFolders = await _folderRepository.CountAsync(f => 
                    f.DeletedAt != null);

                var activeMonitoredFiles = await _fileRepository.CountAsync(f =>
                    f.ManagedType == ManagedFileSystemEntryType.MonitoredChild && 
                    f.MonitoringStatus == MonitoringStatus.Monitored && 
                    f.DeletedAt == null);

                // Ignored files are counted among Ignored entries, while the other file counts
                // use the File type.
                var notMonitoredButTrackedFiles = await _fileRepository.CountAsync(f =>
                    f.ManagedType == ManagedFileSystemEntryType.Ignored && 
                    f.MonitoringStatus != MonitoringStatus.Monitored && 
                    f.DeletedAt == null);

                var deletedFiles = await _fileRepository.CountAsync(f =>
                    f.ManagedType == ManagedFileSystemEntryType.MonitoredChild && 
                    f.MonitoringStatus == MonitoringStatus.Monitored && 
                    f.DeletedAt != null);

                // A file is over length only when Length is strictly above MonitorableFileMaxSize.
                // These files are also counted in NumberOfActiveFiles.
                var monitoredOverLengthFiles = await _fileRepository.CountAsync(f =>
                    f.ManagedType == ManagedFileSystemEntryType.MonitoredChild && 
                    f.MonitoringStatus == MonitoringStatus.Monitored && 
                    f.DeletedAt == null &&
                    f.Length > Context.Runtime.MonitorableFileMaxSize);

                var allMonitoringStatistics = new[]
                {
                    $"NumberOfActiveFolders: {activeMonitoredFolders}",
                    $"NumberOfIgnoredFolders: {notMonitoredFolders}",
                    $"NumberOfDeletedFolders: {deletedFolders}",
                    $"NumberOfActiveFiles: {activeMonitoredFiles}",
                    $"NumberOfIgnoredFiles: {notMonitoredButTrackedFiles}",
                    $"NumberOfDeletedFiles: {deletedFiles}",
                    $"NumberOfOverLengthFiles: {monitoredOverLengthFiles}",
                };

                await System.IO.File.AppendAllLinesAsync(_statisticsFilePath, allMonitoringStatistics);
            }
            finally
            {
                // Garbage collection is requested in the finally block, so it runs whether
                // discovery succeeded or threw.
                Context.Runtime.CollectGarbage(true, true);
            }

            return forcePrecedence;
        }

        /// <summary>
        /// Builds one discovery request for a root from its index row and attaches two callbacks.
        /// One ties discovered entries to the root; the other supplies the existing index entries
        /// under the root. The service response is not inspected, and the method returns true once
        /// the call completes.
        /// </summary>
        private async Task<bool> DiscoverFolderAsync(MonitoredFolder monitoredFolder)
        {
            var folder = await _folderRepository.GetAsync(monitoredFolder.Id);

            // The positional arguments are passed through as shown, with Physical as the discovery
            // source and ByReference as the index access type.
            var fileDiscoveryRequestData = _fileSystemDiscoveryService.Context.MessageFactory.CreateDiscoveryRequestData(folder, null, null, null, null, null, null, null, null, null, true, FileSystemEntryDiscoverySource.Physical, false, true, true, false, null, false, true, IndexAccessType.ByReference);

            // Subdirectories other than the root, and MonitoredChild or Ignored files, are tied to this
            // root. Their ManagedType is normalised to MonitoredChild, so an Ignored one becomes
            // MonitoredChild.
            fileDiscoveryRequestData.DiscoveryResultProcessor = entries =>
            {
                foreach (var entry in entries)
                {
                    if ((entry.Type is FileSystemEntry.FileSystemEntryType.Folder && 
                         entry.Id != folder.Id) ||
                        (entry.Type is FileSystemEntry.FileSystemEntryType.File && 
                         (entry.ManagedType is ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredChild || 
                          entry.ManagedType is ManagedFileSystemEntry.ManagedFileSystemEntryType.Ignored)))
                    {
                        entry.MonitoredFolderId = folder.Id;
                        entry.ManagedType = entry.Type == FileSystemEntry.FileSystemEntryType.File
                            ? ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredChild
                            : ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredChild;
                    }
                }
            };

            fileDiscoveryRequestData.IndexInquiryHandler = async () =>
            {
                // Builds a LIKE prefix: root D:\Work gives "D:\Work\%". That matches entries below
                // the root but not a sibling such as D:\Work2.
                var rootFolderPathAsQueryValue = Path.Join(folder.Path, Path.DirectorySeparatorChar.ToString()) + "%";

                // Folders match by MonitoredFolderId, by being the root, or by path prefix; files
                // match by MonitoredFolderId or path prefix. Each query runs in its own factory
                // repository, and the two lists are merged with Union as base entries.
                var folders = await _folderRepositoryFactory.ScopeAsync(async repository =>
                    (await repository.QueryLazyAsync(entry =>
                        entry.MonitoredFolderId == folder.Id ||
                        entry.Id == folder.Id ||
                        EF.Functions.Like(entry.Path, rootFolderPathAsQueryValue))).ToList());

                return (await _fileRepositoryFactory.ScopeAsync(async repository =>
                       (await repository.QueryLazyAsync(entry =>
                           entry.MonitoredFolderId == folder.Id ||
                           EF.Functions.Like(entry.Path, rootFolderPathAsQueryValue))).ToList()))
                       .Cast<Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.ManagedFileSystemEntry>()
                       .Union(folders);
            };

            var fileDiscoveryRequest = Context.MessageFactory.CreateServiceRequest(this, fileDiscoveryRequestData);

            // The DateTime.Now readings only feed the debug timing log.
            var newDiscoveryStartDate = DateTime.Now;

            await _fileSystemDiscoveryService.DiscoverFileSystemEntriesAsync(fileDiscoveryRequest);

            var newDiscoveryEndDate = DateTime.Now;

            Logger.LogDebug("Discovery of folder '{FolderPath}' took {Time} ", folder.Path, newDiscoveryEndDate - newDiscoveryStartDate);

            return true;
        }

        /// <summary>
        /// Exports one table to CSV by running the sqlite3 console from ExternalLibraries next to
        /// the executing assembly and writing commands to its standard input. Returns true whatever
        /// sqlite3 reports; its output and errors are only logged.
        /// </summary>
        private async Task<bool> ExportTableAsync(string databaseFilePath, string tableName, string exportDataSelectionQuery = null)
        {
            var sqlite3FilePath = Path.Join(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ExternalLibraries", "sqlite3.exe");
            var outputPath = Path.Join(Context.Runtime.TempFolderPath, tableName + ".csv");
            // Without a query, every column of the table is selected.
            var dataSelectionQuery = exportDataSelectionQuery ?? "select * from " + tableName + ";";

            using (var sqLite3Console = new Process())
            {
                sqLite3Console.StartInfo.UseShellExecute = false;
                sqLite3Console.StartInfo.RedirectStandardInput = true;
                sqLite3Console.StartInfo.RedirectStandardOutput = true;
                sqLite3Console.StartInfo.RedirectStandardError = true;
                sqLite3Console.StartInfo.FileName = sqlite3FilePath ?? "";
                // The database path is quoted so a path containing spaces reaches sqlite3 as one
                // argument.
                sqLite3Console.StartInfo.Arguments = "\"" + databaseFilePath + "\"";
                
                sqLite3Console.Start();

                await sqLite3Console.StandardInput.WriteLineAsync(".headers on");
                await sqLite3Console.StandardInput.WriteLineAsync(".mode csv");
                // .once sends only the next query's output to the file. Backslashes become forward
                // slashes because the sqlite3 shell treats backslashes inside double-quoted
                // arguments as escapes.
                await sqLite3Console.StandardInput.WriteLineAsync(".once \"" + outputPath.Replace("\\", "/") + "\"");
                await sqLite3Console.StandardInput.WriteLineAsync(dataSelectionQuery ?? "");
                // .show prints the shell's current settings to standard output, which is logged
                // below together with standard error.
                await sqLite3Console.StandardInput.WriteLineAsync(".show");
                await sqLite3Console.StandardInput.WriteLineAsync(".quit");
                
                // Both streams are read to the end before WaitForExit, after .quit has told the
                // shell to exit.
                Logger.LogDebug("Export result: {SqLite3ConsoleStandardOutput}", await sqLite3Console.StandardOutput.ReadToEndAsync());
                Logger.LogDebug("Export error: {SqLite3ConsoleStandardError}", await sqLite3Console.StandardError.ReadToEndAsync());

                sqLite3Console.WaitForExit();

                Logger.LogDebug("Table '{TableName}' exported: {OutputPath}", tableName, outputPath);

                return true;
            }
        }

        /// <summary>
        /// Zips the two CSV exports and the statistics log, makes sure the cloud status is
        /// CloudHandlingInprogress, then uploads the zip and returns the upload result. A missing
        /// input file makes CreateEntryFromFile throw, which fails this attempt.
        /// </summary>
        private async Task<bool> UploadResultsAsync()
        {
            Stream zipArchiveAsStream = null;

            try
            {
                Logger.LogDebug("Creating a compressed archive of local data: " +
                                "\n\t{FileCsvPath} " +
                                "\n\t{FolderCsvPath} " +
                                "\n\t{StatisticsFilePath}",
                    _fileCsvPath, _folderCsvPath, _statisticsFilePath);

                zipArchiveAsStream = System.IO.File.OpenWrite(_zipFilePath);

                // Disposing the archive at the end of this block completes the zip before the file
                // is opened again for reading below.
                using (var archive = new ZipArchive(zipArchiveAsStream, ZipArchiveMode.Create))
                {
                    foreach (var fileInfo in new FileInfo[]
                             {
                                 new(_fileCsvPath), 
                                 new(_folderCsvPath),
                                 new(_statisticsFilePath)
                             })
                    {
                        // Each entry takes only the file name, so the zip has no folders.
                        archive.CreateEntryFromFile(fileInfo.FullName, fileInfo.Name, CompressionLevel.Optimal);
                    }
                }

                // CloudHandlingInprogress is reported only when it is not already the status, so a retry
                // does not report it again.
                var currentTaskStatus = await GetTaskStatus();

                if (currentTaskStatus != MaintenanceTaskStatus.CloudHandlingInprogress)
                {
                    Logger.LogDebug("Setting the cloud-side maintenance task status to {MaintenanceTaskStatus}", MaintenanceTaskStatus.CloudHandlingInprogress);

                    (await _managementTaskApiClient.ReportMaintenanceTaskStatusAsync(ManagementTask.RequestId, MaintenanceTaskStatus.CloudHandlingInprogress))
                        .ThrowIfNot(true, "Cloud-side update of the maintenance task status failed!");
                }

                // A separate read stream on the finished zip is disposed whether the upload
                // returns or throws.
                Stream dataArchiveFileStream = null;

                try
                {
                    Logger.LogDebug("Initiating local data upload..");
                    
                    dataArchiveFileStream = System.IO.File.OpenRead(_zipFilePath);

                    return await _managementTaskApiClient.UploadMaintenanceTaskResultsAsync(ManagementTask.RequestId, dataArchiveFileStream);
                }
                finally
                {
                    if (dataArchiveFileStream != null)
                    {
                        await dataArchiveFileStream.DisposeAsync();
                    }
                }
            }
            finally
            {
                if (zipArchiveAsStream != null)
                {
                    await zipArchiveAsStream.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Downloads the resync list for one item type into its fixed temp file and applies it in
        /// batches of 500. A failed download throws through ThrowIfNot.
        /// </summary>
        private async Task<bool> ProcessResyncRequestAsync(MaintenanceTaskResyncItemType itemType)
        {
            Logger.LogDebug("Attempting to download resync requested {ItemType} list..", itemType.ToString().ToLowerInvariant());

            var resyncRequestedListPath = itemType == MaintenanceTaskResyncItemType.File
                ? _resyncRequestedFilesListPath
                : _resyncRequestedFoldersListPath;

            (await _managementTaskApiClient.DownloadResyncRequestedFseListAsync(ManagementTask.RequestId, itemType, resyncRequestedListPath))
                .ThrowIfNot(true, $"Download of the re-sync requested {itemType.ToString().ToLowerInvariant()} list failed!");

            Logger.LogDebug("Processing re-sync requested {ItemType}..", itemType.ToString().ToLowerInvariant());

            await using var resyncRequestedListStream = System.IO.File.OpenRead(resyncRequestedListPath);
            // Encoding detection is on, so a byte order mark decides the encoding; without one,
            // UTF-8 is used. 128 is the reader's buffer size.
            using var resyncRequestedListReader = new StreamReader(resyncRequestedListStream, Encoding.UTF8, true, 128);

            Logger.LogDebug("Updating local file and folder index. (Set CloudId And SynchedAt Null)");
                
            var resyncRequestedItemsList = new List<(long Id, string Path, MaintenanceTaskResyncItemType ResyncItemType)>();

            var stopwatch = new Stopwatch();

            stopwatch.Start();

            // The file list holds one CloudId per line, and lines that do not parse as a long,
            // such as a header, are skipped. For 1,234 ids, updates run on batches of 500, 500 and
            // then 234.
            if (itemType == MaintenanceTaskResyncItemType.File)
            {
                while (await resyncRequestedListReader.ReadLineAsync() is { } resyncRequestedFileCloudId)
                {
                    if (long.TryParse(resyncRequestedFileCloudId, out _))
                    {
                        resyncRequestedItemsList.Add((long.Parse(resyncRequestedFileCloudId), string.Empty, MaintenanceTaskResyncItemType.File));

                        if (resyncRequestedItemsList.Count == 500)
                        {
                            await MarkFilesForResyncAsync(resyncRequestedItemsList.Select(item => item.Id).ToList());

                            resyncRequestedItemsList.Clear();
                        }
                    }
                }

                if (resyncRequestedItemsList.Any())
                {
                    await MarkFilesForResyncAsync(resyncRequestedItemsList.Select(item => item.Id).ToList());

                    resyncRequestedItemsList.Clear();
                }
            }
            else if (itemType == MaintenanceTaskResyncItemType.Folder)
            {
                while (await resyncRequestedListReader.ReadLineAsync() is { } line)
                {
                    // Each folder line is split at its first comma only, so commas inside the path
                    // stay in it. Lines without a comma, and a header row whose first field is
                    // "id", are skipped.
                    var parts = line.Split(',', 2);

                    if (parts.Length > 1)
                    {
                        if (parts[0] != "id")
                        {
                            // A non-numeric id becomes 0 and is left out of the CloudId pass. The
                            // path is trimmed, unquoted, given native separators, has single
                            // quotes doubled for the SQL literals and loses trailing separators.
                            // On Windows, 7,"C:/Team's Docs/" gives (7, C:\Team''s Docs).
                            resyncRequestedItemsList.Add
                            (
                                (
                                    long.TryParse(parts[0], out var id) ? id : 0,
                                    parts[1].Trim().Trim('"').Replace('/', Path.DirectorySeparatorChar).Replace("'", "''").TrimEnd(Path.DirectorySeparatorChar),
                                    MaintenanceTaskResyncItemType.Folder
                                )
                            );
                            
                            if (resyncRequestedItemsList.Count == 500)
                            {
                                // Each batch is applied by CloudId first and then by path. A
                                // folder deleted by its id is simply not found again by its path.
                                await MarkFoldersForResyncByCloudIdAsync(resyncRequestedItemsList.Where(item => item.Id != 0).Select(item => item.Id).ToList());
                                
                                await MarkFoldersForResyncByPathAsync(resyncRequestedItemsList.Where(item => !string.IsNullOrWhiteSpace(item.Path)).Select(item => item.Path).ToList());

                                resyncRequestedItemsList.Clear();
                            }
                        }
                    }
                }

                if (resyncRequestedItemsList.Any())
                {
                    await MarkFoldersForResyncByCloudIdAsync(resyncRequestedItemsList.Where(item => item.Id != 0).Select(item => item.Id).ToList());

                    await MarkFoldersForResyncByPathAsync(resyncRequestedItemsList.Where(item => !string.IsNullOrWhiteSpace(item.Path)).Select(item => item.Path).ToList());
                        
                    resyncRequestedItemsList.Clear();
                }
            }

            stopwatch.Stop();

            Logger.LogDebug("Processing of re-sync requested files took {Time}.", stopwatch.Elapsed);

            return true;
        }

        /// <summary>
        /// For one batch, deletes the files directly inside the listed folders, their direct child
        /// folders and the folders themselves, with foreign key enforcement off while this runs.
        /// Only one level of children is removed by this command.
        /// </summary>
        private async Task MarkFoldersForResyncByCloudIdAsync(ICollection<long> folderCloudIdList)
        {
            // The ids are longs joined by commas, for example 10,11,12, placed into each IN list.
            var cloudIdListQueryElement = string.Join(',', folderCloudIdList);

            var command = $@"
PRAGMA foreign_keys=off; 
delete from File where parentId in (select Id from Folder where CloudId in ({cloudIdListQueryElement}));
delete from Folder where parentId in (select Id from Folder where CloudId in ({cloudIdListQueryElement}));
delete from Folder where CloudId in ({cloudIdListQueryElement});
PRAGMA foreign_keys=on;";

            // The logged count is whatever ExecuteSqlCommandAsync returns for the whole
            // multi-statement command, shown against the number of ids.
            var numberOfRowsUpdated = await _folderRepository.ExecuteSqlCommandAsync(command);

            Logger.LogDebug("{NumberOfRowsUpdated}/{FolderCloudIdListCount} folder records are deleted by their CloudId in order to be re-synced.", numberOfRowsUpdated, folderCloudIdList.Count);
        }

        /// <summary>
        /// Runs one command per path. It matches the folder itself (equal Path) and any folder
        /// below it (Path beginning with the path plus a separator), so D:\Work covers D:\Work\A
        /// but not D:\Work2. It also removes the files and direct child folders of every matched
        /// folder.
        /// </summary>
        private async Task MarkFoldersForResyncByPathAsync(ICollection<string> pathList)
        {
            int totalFoldersDeleted = 0;

            foreach (var path in pathList)
            {
                var command = $@"
PRAGMA foreign_keys=off; 
delete from File where parentId in (select Id from Folder where Path = '{path}' or Path like '{path}{Path.DirectorySeparatorChar}%');
delete from Folder where parentId in (select Id from Folder where Path = '{path}' or Path like '{path}{Path.DirectorySeparatorChar}%');
delete from Folder where Path = '{path}' or Path like '{path}{Path.DirectorySeparatorChar}%';
PRAGMA foreign_keys=on;";

                totalFoldersDeleted += await _folderRepository.ExecuteSqlCommandAsync(command);
            }

            Logger.LogDebug("{TotalFoldersDeleted}/{PathListCount} folder records are deleted by their Path in order to be re-synced.", totalFoldersDeleted, pathList.Count);
        }

        /// <summary>
        /// Unlike the folder passes, file rows are kept: CloudId, SynchedAt and ModifiedAt are
        /// cleared and VersionLimitingLevel is set to 0. Matching is on CloudId, so ids absent from
        /// the index change nothing and lower the logged count below the batch size.
        /// </summary>
        private async Task MarkFilesForResyncAsync(ICollection<long> fileCloudIdList)
        {
            var command = "update File set SynchedAt = null, CloudId = null, ModifiedAt = null, VersionLimitingLevel = 0 where CloudId in (" + string.Join(',', fileCloudIdList) + ")";
                
            var numberOfRowsUpdated = await _fileRepository.ExecuteSqlCommandAsync(command);

            Logger.LogDebug("{NumberOfRowsUpdated}/{FileCloudIdListCount} files are marked as to be re-synced.", numberOfRowsUpdated, fileCloudIdList.Count);
        }
    }
}
