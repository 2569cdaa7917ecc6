using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.EmailBackup.Service
{
    /// <summary>
    /// Manages all email file backup processes.
    /// </summary>
    public partial class EmailBackupService : Interoperability.Base.Encapsulation.Service.ServiceBase<Interoperability.Domains.EmailBackup.Context.IEmailBackupContext>, Interoperability.Domains.EmailBackup.Service.IEmailBackupService
    {
        /// <summary>
        /// Represents the main runtime task.
        /// </summary>
        private Task _runtimeTask;

        /// <summary>
        /// Represents the service for searching files in the file system related to email backup.
        /// </summary>
        private readonly IFileSystemSearchService _fileSystemSearchService;

        /// <summary>
        /// Represents the service for discovering file systems.
        /// </summary>
        private readonly IFileSystemDiscoveryService _fileSystemDiscoveryService;

        /// <summary>
        /// Represents the service for performing cloud-related operations with file systems.
        /// </summary>
        private readonly IFileSystemCloudService _fileSystemCloudService;

        /// <summary>
        /// Represents the service for managing installations.
        /// </summary>
        private readonly IInstallationService _installationService;

        /// <summary>
        /// The unique identifier for the file transfer with email backups.
        /// </summary>
        private readonly Guid _fileTransferIdForEmailBackups;

        /// <summary>
        /// The ID for tracking file transfers with email backup downloads.
        /// </summary>
        private readonly Guid _fileTransferIdForEmailBackupDownloads;

        /// <summary>
        /// Indicates whether the search is currently in progress.
        /// </summary>
        private bool _searchInProgress;

        /// <summary>
        /// Represents the date and time of the last discovery.
        /// Initially set to DateTime.MinValue, indicating that no discovery has occurred yet.
        /// </summary>
        private DateTime _lastDiscoveryDateTime = DateTime.MinValue;

        /// <summary>
        /// Represents the date and time of the last backup.
        /// </summary>
        private DateTime _lastBackupDateTime = DateTime.MinValue;

        /// <summary>
        /// Constructs an instance of the EmailBackupService class.
        /// </summary>
        /// <param name="lifetimeScope">The Autofac lifetime scope for resolving dependent services.</param>
        /// <param name="fileSystemDiscoveryService">The file system discovery service for searching files and directories.</param>
        /// <param name="fileSystemSearchService">The file system search service for searching files and directories.</param>
        /// <param name="fileSystemCloudService">The file system cloud service for interacting with the cloud file system.</param>
        /// <param name="installationService">The installation service for managing software installations.</param>
        public EmailBackupService(ILifetimeScope lifetimeScope,
            IFileSystemDiscoveryService fileSystemDiscoveryService,
            IFileSystemSearchService fileSystemSearchService,
            IFileSystemCloudService fileSystemCloudService,
            IInstallationService installationService) : base(lifetimeScope)
        {
            _fileSystemDiscoveryService = fileSystemDiscoveryService;
            _fileSystemCloudService = fileSystemCloudService;
            _installationService = installationService;
            _fileSystemSearchService = fileSystemSearchService;
            // Both transfer IDs are new for each service instance and are not restored from
            // earlier runs.
            _fileTransferIdForEmailBackups = Guid.NewGuid();
            _fileTransferIdForEmailBackupDownloads = Guid.NewGuid();
        }

        /// <summary>
        /// Starts the Email backup service asynchronously.
        /// This method overrides the base class method and performs the startup logic for the service.
        /// </summary>
        /// <param name="request">The service request containing the parameters for starting the service.</param>
        /// <returns>A task representing the asynchronous start operation. Returns true if the service was started successfully, otherwise false.</returns>
        protected override Task<bool> StartInternalAsync(IServiceRequest request)
        {
            //Ensure an existing runtime task is canceled...
            EndBackupSchedulerRuntimeTask(true);

            //Combine the cancellation token of the request with the service cancellation token.
            var serviceCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(CancellationTokenSource.Token, request.CancellationToken).Token;

            //When the startup process is running, the services's cancellation token is also utilized for running background backup operations.
            var requestInternal = request.Reuse(Array.Empty<long>(), cancellationToken: serviceCancellationToken);
            // The token given to Task.Run only stops the task from starting if it is already
            // cancelled. Once the task is running, the loop checks the token itself.
            _runtimeTask = Task.Run(async () =>
            {
                // Cancelling the token ends this loop. A cancelled Task.Delay throws
                // OperationCanceledException outside the try block, so the task ends in the
                // Canceled state instead of waiting out the minute.
                while (!requestInternal.CancellationToken.IsCancellationRequested)
                {
                    // Each pass catches its own exceptions so one failed pass does not stop the
                    // scheduler, and the next attempt comes after the delay. This loop never sets
                    // Status back to Started after a failure.
                    try
                    {
                        //Proceed with...
                        if (Context.Configuration.AccountPolicy.AllowEmailBackup && Context.Runtime.Application.Status >= Interoperability.Domains.Application.Model.ApplicationStatus.ClientLicenseDownloadedAndVerified && Context.Runtime.Application.StatusAction == Interoperability.Domains.Application.Model.ApplicationAction.None)
                        {
                            //Only proceed when the application has been properly configured for background tasks and the mode of operation is set to the automatic intervention mode.
                            if (Context.Configuration.AccountPolicy.EmailBackupMethod == Interoperability.Domains.Configuration.Model.EmailBackupMethod.Backup || Context.Configuration.ClientPolicy.AllowEmailBackupIntervention)
                            {
                                //Always execute email file discovery process at start-up to determine whether email files exist and can be backed up...
                                if (DateTime.Now - TimeSpan.FromHours(2) > _lastDiscoveryDateTime)
                                {
                                    (await FindEmailFilesAsync(requestInternal)).ThrowIfFailed("Invalid response!");
                                }

                                //Proceed with email file backup process...
                                if (!requestInternal.CancellationToken.IsCancellationRequested && Context.Runtime.Application.StatusAction == Interoperability.Domains.Application.Model.ApplicationAction.None && DateTime.Now - Context.Configuration.AccountPolicy.EmailBackupFrequency > _lastBackupDateTime)
                                {
                                    // StatusAction and cancellation are checked again because
                                    // discovery can take a long time. With a 24-hour frequency, a
                                    // backup runs once the last backup is more than 24 hours old.
                                    // The initial MinValue makes the first qualifying pass always
                                    // run a backup.
                                    await BackupEmailFilesAsync(requestInternal);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // OperationCanceledException is the normal result of stopping or
                        // restarting the service, so it neither marks the service failed nor logs
                        // an error.
                        if (ex is not OperationCanceledException)
                        {
                            Status = Interoperability.Base.Encapsulation.Component.ComponentStatus.Failed;
                            // The error is logged with its exception so the failing step can be
                            // found, while the loop keeps running.
                            Logger.LogError(ex, "Email Backup service failed!");
                        }
                    }

                    //Delay until the next 60 second interval.
                    await Task.Delay(TimeSpan.FromSeconds(60), requestInternal.CancellationToken);
                }
            }, requestInternal.CancellationToken);

            //Set correct status...
            Status = Interoperability.Base.Encapsulation.Component.ComponentStatus.Started;

            //Return result...
            return Task.FromResult(_runtimeTask.Status <= TaskStatus.Running);
        }

        /// <summary>
        /// Stops the service asynchronously.
        /// </summary>
        /// <param name="request">The service request.</param>
        /// <returns>Returns a task of type bool, indicating the success of stopping the service.</returns>
        protected override Task<bool> StopInternalAsync(IServiceRequest request)
        {
            //Terminate any existing runtime task...
            EndBackupSchedulerRuntimeTask();

            //Return result...
            return Task.FromResult(true);
        }

        /// <summary>
        /// Terminates an existing runtime task that, if necessary, has been previously started.
        /// </summary>
        /// <param name="ignoreFailure">Indicates whether failures should be ignored or not.</param>
        private void EndBackupSchedulerRuntimeTask(bool ignoreFailure = false)
        {
            //Ensure that all operations are complete before proceeding with the dispose operation...
            _runtimeTask.WaitForFinish(options => options.Timeout = TimeSpan.FromMinutes(10));

            //Dispose the task, regardless of whether it has already been disposed or not...
            try
            {
                // The null-conditional call covers the first start, when no runtime task has been
                // created yet.
                _runtimeTask?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "On app stop disposal of the existing scheduler task for email backups failed! Current task status: {TaskStatus}", _runtimeTask?.Status);
                // When restarting, a disposal failure is only logged, so the new runtime task can
                // still be created. When stopping, the exception is rethrown to the caller.
                if (!ignoreFailure)
                {
                    throw;
                }
            }

            //Set backdup/restore scheduler run-time task to null...
            _runtimeTask = null;
        }

        /// <summary>
        /// This method retrieves the settings related to email backup from the configuration.
        /// </summary>
        /// <param name="request">The service request.</param>
        /// <returns>A task that represents the asynchronous operation. The task result is an instance of IServiceResponse containing the email backup settings.</returns>
        public Task<IServiceResponse<EmailBackupSettings>> GetEmailBackupSettingsAsync(IServiceRequest request)
        {
            // The request is not used. The settings are read straight from the current
            // configuration.
            return TryServiceResponse(() => Context.Configuration.EmailBackupSettings).AsTaskResult();
        }

        /// <summary>
        /// Asynchronously updates the configuration for email backup settings.
        /// </summary>
        /// <param name="request">The service request containing the email backup settings and cancellation token.</param>
        /// <returns>A task representing the operation of updating the email backup settings. The result indicates whether the update was successful or not.</returns>
        /// <exception cref="Exception">Thrown when an invalid file extension list is provided.</exception>
        public Task<IServiceResponse<bool>> UpdateEmailBackupSettingsAsync(IServiceRequest<EmailBackupSettings> request)
        {
            return TryServiceResponse(() =>
            {
                //Create a temporary copy of the email file configuration...
                var emailFileConfiguration = Context.Configuration.GlobalPolicy.EmailFileConfiguration with { };

                //Create a clone of the new OST file settings and search for duplicate extensions...
                var settings = request.Data with { };
                // The list is copied with ToList because items are removed from the same list
                // inside the loop, and removing from a list while enumerating it directly would
                // throw InvalidOperationException.
                foreach (var extension in settings.OSTFileSettings.ExtensionList.ToList())
                {
                    //Search for duplicates and remove them from the extension list...
                    if (settings.OSTFileSettings.ExtensionList.Count(x => x.Equals(extension, StringComparison.OrdinalIgnoreCase)) > 1)
                    {
                        // Submitted extensions that repeat within the submitted list, ignoring
                        // case, are dropped before the submitted list replaces the configured one.
                        // For example, submitting [".ost", ".OST", ".abc"] leaves [".OST", ".abc"].
                        settings.OSTFileSettings.ExtensionList.Remove(extension);
                    }
                }

                //Set the new OST file extension list on the configuration...
                emailFileConfiguration.OSTFileSettings = settings.OSTFileSettings;

                //Create a clone of the new PST file settings and search for duplicate extensions...
                foreach (var extension in settings.PSTFileSettings.ExtensionList.ToList())
                {
                    //Search for duplicates and remove them from the extension list...
                    if (settings.PSTFileSettings.ExtensionList.Count(x => x.Equals(extension, StringComparison.OrdinalIgnoreCase)) > 1)
                    {
                        settings.PSTFileSettings.ExtensionList.Remove(extension);
                    }
                }

                //Set the new PST file extension list on the configuration...
                emailFileConfiguration.PSTFileSettings = settings.PSTFileSettings;

                //Create a clone of the new mailbox settings and search for duplicate extensions...
                foreach (var extension in settings.MailboxSettings.ExtensionList.ToList())
                {
                    //Search for duplicates and remove them from the extension list...
                    if (settings.MailboxSettings.ExtensionList.Count(x => x.Equals(extension, StringComparison.OrdinalIgnoreCase)) > 1)
                    {
                        settings.MailboxSettings.ExtensionList.Remove(extension);
                    }
                }

                //Set the new mailbox extension list on the configuration...
                emailFileConfiguration.MailboxSettings = settings.MailboxSettings;

                //Update the global configuration...
                _installationService.SetConfigurationAsync(new Interoperability.Domains.Installation.Model.InstallationModificationRequestData()
                {
                    ConfigurationObject = emailFileConfiguration
                }.Reuse(request.SenderReference)).GetAwaiter().GetResult().ThrowIfFailed("Unable to update the email backup settings!");

                //Return result...
                return true;
            }, false, null, true).AsTaskResult();
        }

        /// <summary>
        /// Asynchronously finds email files and returns a response containing the found files.
        /// </summary>
        /// <param name="request">The service request containing the parameters for the search.</param>
        /// <returns>A task representing the asynchronous operation. The task result contains the service response that contains the found email files.</returns>
        public async Task<IServiceResponse<IEnumerable<File>>> FindEmailFilesAsync(IServiceRequest request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                //Only proceed if no search operation is currently in progress...
                if (_searchInProgress)
                {
                    // A call that overlaps a running search returns an empty result at once,
                    // without searching. Callers get the same result as when no email files are
                    // found.
                    return Array.Empty<File>();
                }

                //Set search state...
                _searchInProgress = true;

                // The finally block clears the flag after failure or cancellation as well, so one
                // faulted search does not block all later discovery.
                try
                {
                    //Create a new email file name configuration request based on the current global configuration and search on the given file system reference.
                    var messageData = _fileSystemSearchService.Context.MessageFactory.CreateSearchRequestData(Context.Configuration.GlobalPolicy.EmailFileExtensions, true);
                    var searchResponse = await _fileSystemSearchService.SearchAsync(request.Reuse(messageData));
                    // A failed search throws here, so no files are registered for monitoring and
                    // the discovery timestamp stays unchanged.
                    searchResponse.ThrowIfFailed("Unable to search for email files!");

                    //In case email backups is set to backup mode, all devices and nCloud file paths must be monitored...
                    if (Context.Configuration.AccountPolicy.EmailBackupMethod == Interoperability.Domains.Configuration.Model.EmailBackupMethod.Backup)
                    {
                        (await SetMonitoredEmailFilesAsync(request.Reuse(searchResponse.Data, this))).ThrowIfFailedOrNot(true, "Invalid response!");
                    }

                    //Update the last discovery timestamp...
                    if (request.CancellationToken.IsCancellationRequested == false)
                    {
                        // The timestamp advances only when discovery was not cancelled, so a
                        // cancelled run is retried on the next one-minute pass. After an
                        // uncancelled run the loop waits two hours: discovery at 10:00 runs again
                        // on the first pass after 12:00.
                        _lastDiscoveryDateTime = DateTime.Now;
                    }

                    //Return result...
                    return searchResponse.Data;
                }
                finally
                {
                    //Disable search state...
                    _searchInProgress = false;
                }
            }, null);
        }
    }
}
