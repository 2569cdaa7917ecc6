/*
 * Carries out a remote Reset request for the Application subject. It stops the application,
 * reports the reset start to the cloud API, clears sync state from the local file and folder index
 * with raw SQL, and starts the application again. It then reports the finish and runs database
 * backup tasks that are not already in progress. The stop, start-report and restart steps are each
 * wrapped in TryAsync and checked against true. The restart sits in a finally block, so it runs
 * even when the start report or the SQL step fails; those failures still leave the method and skip
 * the later steps.
 */
namespace Sytetor.Backup.Desktop.ApplicationManager.Component
{
    using System;
    using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
    using Sytetor.Backup.Desktop.Interoperability.Extensions;
    using System.Threading;
    using System.Threading.Tasks;
    using Autofac;

    using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
    using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

    using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
    using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;

    using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
    using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
    using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
    using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;

    using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Component.Management;
    using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;

    using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

    using System.Linq;

    using Microsoft.Extensions.Logging;
    using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
    using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.RemoteManagement;
    using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;

    using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
    using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
    using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

    /// <summary>
    /// Runs on the folder backup context; Context.Data.Lookup supplies the in-progress status list
    /// used when choosing which database backup tasks to start.
    /// </summary>
    public class FullSyncResetTaskHandler : ManagementTaskHandlerBase<IFolderBackupContext>
    {
        /// <summary>
        /// Reports reset start and finish for the request's RequestId.
        /// </summary>
        private readonly IManagementTaskApiClient _managementTaskApiClient;
        /// <summary>
        /// Typed on File, but the SQL it runs updates both the File and Folder tables.
        /// </summary>
        private readonly IDataEntityRepository<File, long> _fileRepository;

        private readonly IFolderBackupService _folderBackupService;
        private readonly IDatabaseBackupService _databaseBackupService;
        private readonly IEmailBackupService _emailBackupService;
        /// <summary>
        /// Stops and restarts the application around the reset.
        /// </summary>
        private readonly IRuntimeService _runtimeService;

        public FullSyncResetTaskHandler(
            ILifetimeScope lifetimeScope,
            IManagementTaskApiClient managementTaskApiClient,
            IDataEntityRepository<File, long> fileRepository,
            IRuntimeService runtimeService,
            IFolderBackupService folderBackupService,
            IDatabaseBackupService databaseBackupService,
            IEmailBackupService emailBackupService) : base(lifetimeScope)
        {
            _managementTaskApiClient = managementTaskApiClient;
            _fileRepository = fileRepository;
            _runtimeService = runtimeService;

            _folderBackupService = folderBackupService;
            _databaseBackupService = databaseBackupService;
            _emailBackupService = emailBackupService;

            Name = "Full Sync Reset Tasks Handler";
        }

        /// <summary>
        /// This handler only accepts the Reset action for the Application subject.
        /// </summary>
        public override bool CanHandle(ManagementTaskSubject managementTaskSubject, ManagementTaskAction managementTaskAction)
        {
            return managementTaskSubject == ManagementTaskSubject.Application && managementTaskAction == ManagementTaskAction.Reset;
        }

        /// <summary>
        /// Returns true once the reset and restart have gone through; a false finish report or a
        /// failed backup start is only logged and does not change the result.
        /// </summary>
        protected override async Task<bool> HandleInternalAsync(ManagementTaskRequest request, CancellationToken cancellationToken)
        {
            #region Stop App

            async Task<bool> stopApp()
            {
                var applicationStopRequest = _runtimeService.Context.MessageFactory.CreateServiceRequest(this, new ApplicationStopRequest(ApplicationStatus.StoppedDueServiceMaintenance));

                var applicationStopResponse = await _runtimeService.StopApplicationAsync(applicationStopRequest);

                // Both the response success flag and its boolean payload must be true, so a
                // successful response whose Data is false counts as a failed stop.
                return applicationStopResponse.IsSuccessful && applicationStopResponse.Data;
            }

            // The stop happens before the try block, so if it still fails after its retries, the
            // finally restart never runs and nothing is reset.
            Logger.LogDebug("Stopping application in order to execute Full Sync Reset");

            (await new Func<Task<bool>>(stopApp).TryAsync(_ =>
            {
                // These settings only shape the TryAsync attempts; the final bool is then checked
                // against true with the given message.
                _.RetryCount = 10;
                _.RetryInterval = TimeSpan.FromSeconds(5);
            })).ThrowIfNot(true, "Unable to stop application!");

            #endregion Stop App

            #region Start Remote Management Task

            async Task<bool> startRemoteManagementTask()
            {
                // Casts request to ManagementTask to reach RequestId and returns the cloud reply
                // unchanged.
                var result = await _managementTaskApiClient.ReportResetTaskStartAsync((request as ManagementTask).RequestId);

                return result;
            }

            Logger.LogDebug("Reporting Full Sync Reset start to the cloud. Request Id: {RequestId}", (request as ManagementTask)?.RequestId);

            // The start report and the SQL update share this try, so the finally block restarts
            // the application whichever of them fails.
            try
            {
            (await new Func<Task<bool>>(startRemoteManagementTask).TryAsync(_ =>
            {
                // The start report gets far more attempts (1000, five seconds apart) than the stop
                // or restart of the application, and the application stays stopped meanwhile.
                _.RetryCount = 1000;
                _.RetryInterval = TimeSpan.FromSeconds(5);

                // Logs each failed attempt's exception with the same message; tryNumber is not
                // used.
                _.ExceptionHandler = (exception, tryNumber) =>
                {
                    Logger.LogError(exception, "\"Reporting Full Sync Reset start to the cloud failed!");
                };
            })).ThrowIfNot(true, "Unable to report Full Sync Reset start to the cloud!");

            #endregion Start Remote Management Task

            #region Reset

            Logger.LogDebug("Updating local file and folder index. (Set SynchedAt Null)");

            // Touches only rows that are not soft-deleted: files lose SynchedAt and CloudId and
            // get VersionLimitingLevel 0, and folders lose SynchedAt, so every live item is marked
            // as not synced.
            var sql = @"
        update File set 
            SynchedAt = NULL,
            CloudId = NULL,
            VersionLimitingLevel = 0
        where DeletedAt IS NULL;

        update Folder set 
            SynchedAt = NULL
        where DeletedAt IS NULL;
";
            // Runs with the handler's cancellation token; a cancellation here still leads into the
            // finally restart.
            var updatedItemsCount = await _fileRepository.ExecuteSqlCommandAsync(sql, cancellationToken);

            Logger.LogDebug("Updating local file and folder index completed. Number of updated items: {UpdatedItemsCount}", updatedItemsCount);

            #endregion Reset
            }
            finally
            {

            #region Start App

            // Runs whether or not the reset above succeeded; if the restart throws after its
            // retries, that exception replaces any earlier one still in flight.
            Logger.LogDebug("Starting application after Full Sync Reset");

            (await new Func<Task<bool>>(async () =>
            {
                // The Initializing status is passed into the start request, while the stop used
                // StoppedDueServiceMaintenance, so the runtime service can tell a reset restart apart from an
                // ordinary one.
                var applicationStopRequest = _runtimeService.Context.MessageFactory.CreateServiceRequest(this, (ApplicationStatus?)ApplicationStatus.Initializing);

                var applicationStartResponse = await _runtimeService.StartApplicationAsync(applicationStopRequest);

                // As with the stop, both IsSuccessful and Data must be true.
                return applicationStartResponse.IsSuccessful && applicationStartResponse.Data;
            }).TryAsync(_ =>
            {
                _.RetryCount = 10;
                _.RetryInterval = TimeSpan.FromSeconds(5);
            })).ThrowIfNot(true, "Unable to start application!");

            #endregion Start App
            }

            #region Stop Remote Management Task

            // Reached only after a successful reset and restart; a false reply is logged as an
            // error and the handler carries on.
            if (await _managementTaskApiClient.ReportResetTaskFinishAsync((request as ManagementTask).RequestId))
            {
                Logger.LogDebug("\"Full Sync Reset stop reported to the cloud!");
            }
            else
            {
                Logger.LogError("\"Unable to report Full Sync Reset stop to the cloud!");
            }

            #endregion Stop Remote Management Task

            #region Run Database Backup Task

            Logger.LogDebug("Starting database backup tasks after Full Sync Reset");

            // Builds one request here and reuses it for each task through Reuse with that task's
            // Id.
            var databaseBackupServiceRequest = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this);

            var databaseBackupTasksResponse = await _databaseBackupService.GetDatabaseBackupTaskListAsync(databaseBackupServiceRequest);

            // The predicate keeps every task, so the list holds every task the service returned.
            var subjectDatabaseBackupTaskList = databaseBackupTasksResponse.Data.Where(task => true).ToList();

            foreach (var subjectDatabaseBackupTask in subjectDatabaseBackupTaskList)
            {
                // Starts a task only when its StatusTypeId matches none of the in-progress status
                // lookups, so tasks already running are left alone.
                if (Context.Data.Lookup.InProgressTaskStatusLookups.All(lookup => lookup.Id != subjectDatabaseBackupTask.StatusTypeId))
                {
                    // Each start is wrapped on its own, so a failing task is logged and the loop
                    // moves on to the next one.
                    try
                    {
                        (await _databaseBackupService.RunDatabaseBackupTaskAsync(databaseBackupServiceRequest.Reuse(subjectDatabaseBackupTask.Id)))
                            .ThrowIfFailedOrNot(true, $"Unable to start a post reset backup for a database backup task: '{subjectDatabaseBackupTask.Id}-{subjectDatabaseBackupTask.Task.Name}|CloudId:{subjectDatabaseBackupTask.CloudId}'");
                    }
                    catch (Exception exception)
                    {
                        Logger.LogError(exception, "Database backup task start exception!");
                    }
                }
            }

            #endregion Run Database Backup Task

            // Reaching here means the reset and restart succeeded, whatever the finish report and
            // the backup starts returned.
            return true;
        }
    }
}
