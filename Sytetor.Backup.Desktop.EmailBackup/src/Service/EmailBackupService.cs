/*
 * Runs a background loop that periodically searches the file system for email data files and backs
 * them up, and starts a synchronization-event consumer that reports upload results for
 * email-backup files to the session manager. StartInternalAsync first ends any earlier loop task
 * and starts the consumer. It then launches a task that wakes every 60 seconds, checks account
 * policy and application state, runs discovery at most every two hours, and runs a backup once
 * EmailBackupFrequency has passed since _lastBackupDateTime. The discovery time and an in-progress
 * flag are fields shared between the loop and the public FindEmailFilesAsync. The email backup
 * mode setting is read from and written to the client policy.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.EmailBackup.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.EmailBackup.Service
{
    public partial class EmailBackupService : ServiceBase<IEmailBackupContext>, IEmailBackupService
    {
        /// <summary>
        /// Handle of the scheduler loop started in StartInternalAsync;
        /// EndBackupSchedulerRuntimeTask waits for it, disposes it and sets it back to null.
        /// </summary>
        Task _runtimeTask;
        private readonly IFileSystemSearchService _fileSystemSearchService;
        private readonly IFileSystemDiscoveryService _fileSystemDiscoveryService;
        private readonly IFileSystemCloudService _fileSystemCloudService;
        private readonly IInstallationService _installationService;
        readonly IEmailBackupSessionManager _emailBackupSessionManager;
        IRepository<File, long> _fileRepository;
        readonly IConsumer<SynchronizationEvent> _synchronizationEventConsumer;
        /// <summary>
        /// Each service instance creates its own pair of transfer ids once, in the constructor.
        /// </summary>
        readonly Guid _fileTransferIdForEmailBackups;
        readonly Guid _fileTransferIdForEmailBackupDownloads;
        /// <summary>
        /// Set for the duration of a FindEmailFilesAsync search; a call made while it is true
        /// returns an empty array at once instead of searching.
        /// </summary>
        bool _searchInProgress;
        /// <summary>
        /// MinValue makes the first loop pass treat discovery as overdue, because Now minus two
        /// hours is always later than MinValue.
        /// </summary>
        DateTime _lastDiscoveryDateTime = DateTime.MinValue;
        /// <summary>
        /// Likewise, starting at MinValue makes the first eligible pass run a backup whatever
        /// EmailBackupFrequency is.
        /// </summary>
        DateTime _lastBackupDateTime = DateTime.MinValue;

        public EmailBackupService(
            ILifetimeScope lifetimeScope,
            IFileSystemDiscoveryService fileSystemDiscoveryService,
            IFileSystemSearchService fileSystemSearchService,
            IFileSystemCloudService fileSystemCloudService,
            IInstallationService installationService,
            IEmailBackupSessionManager emailBackupSessionManager,
            IRepository<File, long> fileRepository,
            IConsumer<SynchronizationEvent> synchronizationEventConsumer) : base(lifetimeScope)
        {
            _fileSystemDiscoveryService = fileSystemDiscoveryService;
            _fileSystemCloudService = fileSystemCloudService;
            _installationService = installationService;
            _fileSystemSearchService = fileSystemSearchService;
            _emailBackupSessionManager = emailBackupSessionManager;
            _fileRepository = fileRepository;
            _synchronizationEventConsumer = synchronizationEventConsumer;
            _fileTransferIdForEmailBackups = Guid.NewGuid();
            _fileTransferIdForEmailBackupDownloads = Guid.NewGuid();
        }

        protected override async Task<bool> StartInternalAsync(IServiceRequest request)
        {
            // Ends the loop from any earlier start before a new one is launched; with the default
            // ignoreFailure of false, a disposal failure rethrows and aborts this start.
            EndBackupSchedulerRuntimeTask();

            await StartEventAsync(request);

            // The linked token is cancelled when either the service's own CancellationTokenSource
            // or the caller's request token is cancelled, and either one stops the loop.
            var cancellationToken = CancellationTokenSource.CreateLinkedTokenSource(CancellationTokenSource.Token, request.CancellationToken).Token;
            // The loop passes this reused request, which carries the linked token, to both
            // discovery and backup.
            IServiceRequest<long[]> requestInternal = request.Reuse(Array.Empty<long>(), cancellationToken: cancellationToken);
            _runtimeTask = Task.Run(async () =>
            {
                while (requestInternal.CancellationToken.IsCancellationRequested == false)
                {
                    try
                    {
                        // A pass does nothing unless the account allows email backup, the
                        // application status is at least Running and its status action is Run.
                        if (Context.Configuration.AccountPolicy.AllowEmailBackup == true && 
                            Context.Runtime.Application.Status >= Interoperability.Domains.Application.Model.ApplicationStatus.Running &&
                            Context.Runtime.Application.StatusAction == Interoperability.Domains.Application.Model.ApplicationAction.Run)
                        {
                            // Work proceeds in Automatic mode, or in any other mode when the
                            // client policy allows intervention.
                            if (Context.Configuration.AccountPolicy.EmailBackupMethod == EmailBackupMethod.Automatic ||
                                Context.Configuration.ClientPolicy.AllowEmailBackupIntervention == true)
                            {
                                // Example: if the last discovery ended at 09:00, a pass at 10:59
                                // skips the search and a pass at 11:01 runs it. A failed response
                                // throws into the catch below.
                                if (DateTime.Now - TimeSpan.FromHours(2) > _lastDiscoveryDateTime)
                                {
                                    (await FindEmailFilesAsync(requestInternal)).ThrowIfFailed("Invalid response!");
                                }

                                // Cancellation and the Run action are checked again because
                                // discovery can take a long time and either may change while it
                                // runs. Example: with a 24-hour frequency and the last backup at
                                // 08:00 yesterday, a pass at 08:01 today backs up.
                                if (requestInternal.CancellationToken.IsCancellationRequested == false &&
                                    Context.Runtime.Application.StatusAction == Interoperability.Domains.Application.Model.ApplicationAction.Run &&
                                    DateTime.Now - Context.Configuration.AccountPolicy.EmailBackupFrequency > _lastBackupDateTime)
                                {
                                    await BackupEmailFilesAsync(requestInternal);
                                }
                            }
                        }
                    }
                    catch (Exception exp)
                    {
                        // Cancellation is expected when the service stops. Any other error marks
                        // the service Faulted and is logged, but the loop carries on with its next
                        // pass.
                        if (exp is not OperationCanceledException)
                        {
                            Status = ComponentStatus.Faulted;
                            Logger.LogError(exp, "Email Backup service failed!");
                        }
                    }

                    // The delay observes the token, so a stop cuts the wait short. The resulting
                    // cancellation is thrown outside the try, which ends the loop task.
                    await Task.Delay(TimeSpan.FromSeconds(60), requestInternal.CancellationToken);
                }
            }, requestInternal.CancellationToken);

            Status = ComponentStatus.Running;

            // TaskStatus orders Created, WaitingForActivation, WaitingToRun and Running first, so
            // this is true while the loop has not yet completed, faulted or been cancelled.
            return _runtimeTask.Status <= TaskStatus.Running;
        }

        public async Task<IServiceResponse<bool>> StartEventAsync(IServiceRequest request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // The consumer is started only when email backup is allowed and it is not already
                // running, so repeated starts do not subscribe a second time.
                if (Context.Configuration.AccountPolicy.AllowEmailBackup == true &&
                    _synchronizationEventConsumer.Status != ComponentStatus.Running)
                {
                    await _synchronizationEventConsumer.StartAsync(Interoperability.Domains.Common.Interaction.TopicKeyStore.SynchronizationTopic.SynchronizationResult.ToString(), 1, async synchronizationEvent =>
                    {
                        try
                        {
                            // Events without a file are logged together with their success flag
                            // and then dropped.
                            if (synchronizationEvent?.File == null)
                            {
                                Logger.LogWarning("Synchronization event file is null. se.IsSucceeded: {IsSucceded}", synchronizationEvent?.IsSucceded);
                                return;
                            }

                            // Results for files not flagged as EmailBackup are ignored here.
                            if (!synchronizationEvent.File.ManagedType.HasFlag(Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.EmailBackup))
                            {
                                return;
                            }

                            var file = await _fileRepository.GetAsync(synchronizationEvent.File.Id); // Required to fetch the file system entry as well
                            // The upload's success flag and exception are passed on so the session
                            // manager can update the PST schedule item for that file.
                            await _emailBackupSessionManager.UpdatePstScheduleItemAsync(file, synchronizationEvent.IsSucceded, synchronizationEvent.Exception);
                        }
                        catch (Exception exp)
                        {
                            // Handler errors are logged and not rethrown to the consumer.
                            Logger.LogError(exp, "Email backup upload handling failed!");
                        }
                    });
                }

                // Returns true also when nothing was started, because backup is disallowed or the
                // consumer is already running.
                return true;
            });
        }

        protected override async Task<bool> StopInternalAsync(IServiceRequest request)
        {
            // Passing false means a failure while disposing the loop task is rethrown to the
            // caller.
            EndBackupSchedulerRuntimeTask(false);
            return true;
        }

        void EndBackupSchedulerRuntimeTask(bool ignoreFailure = false)
        {
            // Waits up to ten minutes for the loop to end, because Task.Dispose throws if the task
            // has not yet reached a completed state.
            _runtimeTask.WaitForFinish(options => { options.Timeout = TimeSpan.FromMinutes(10); });
            try
            { 
                _runtimeTask?.Dispose(); // Cancellation token should be canceled before dispose activities
            }
            catch (Exception exp)
            {
                Logger.LogError(exp, "On app stop disposal of the existing scheduler task for email backups failed! Current task status: {TaskStatus}", _runtimeTask?.Status);

                if (ignoreFailure == false)
                {
                    throw;
                }
            }

            // Clearing the field lets the next start create a fresh loop.
            _runtimeTask = null;
        }

        public Task<IServiceResponse<EmailBackupSettings>> GetEmailBackupSettingsAsync(IServiceRequest request)
        {
            // The settings are read synchronously and wrapped in an already completed task.
            return TryServiceResponse(() => GetEmailBackupSettings()).AsTaskResult();
        }

        public Task<IServiceResponse<bool>> UpdateEmailBackupSettingsAsync(IServiceRequest<EmailBackupSettings> request)
        {
            return TryServiceResponse(() =>
            {
                // The mode the client chooses is kept as the client policy's intervention
                // permission (Manual allows intervention), which GetEmailBackupSettings reads back.
                if (!Context.Configuration.ClientPolicy.Update(this, clientPolicy => clientPolicy.AllowEmailBackupIntervention = request.Data.EmailBackupMode == EmailBackupMode.Manual, out var exception))
                    throw exception;
                // The onErrorAction below rethrows any caught exception with its original stack
                // trace through ExceptionDispatchInfo.Throw.
                return true;
            }, onErrorAction: exception => System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(exception)).AsTaskResult();
        }

        public async Task<IServiceResponse<IEnumerable<File>>> FindEmailFilesAsync(IServiceRequest request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // This guard keeps a loop-triggered search and a caller-triggered search from
                // overlapping.
                if (_searchInProgress == true)
                {
                    return Array.Empty<File>();
                }

                _searchInProgress = true;

                try
                {
                    // The search covers the email file extensions listed in the global policy.
                    IFileSystemSearchRequestData searchRequest = _fileSystemSearchService.Context.MessageFactory.CreateSearchRequestData(Context.Configuration.GlobalPolicy.EmailFileExtensions, true);

                    IServiceResponse<IEnumerable<File>> searchResponse = await _fileSystemSearchService.SearchAsync(request.Reuse(searchRequest));
                    searchResponse.ThrowIfFailed("Unable to search for email files!");

                    // Only Automatic mode registers the found files as monitored. In other modes
                    // the files are just returned to the caller.
                    if (Context.Configuration.AccountPolicy.EmailBackupMethod == EmailBackupMethod.Automatic)
                    {
                        (await SetMonitoredEmailFilesAsync(request.Reuse(searchResponse.Data))).ThrowIfFailedOrNot(true, "Invalid response!");
                    }

                    // A cancelled search leaves the timestamp unchanged, so the next loop pass
                    // retries discovery instead of waiting two hours.
                    if (request.CancellationToken.IsCancellationRequested == false)
                    {
                        _lastDiscoveryDateTime = DateTime.Now;
                    }

                    return searchResponse.Data;
                }
                finally
                {
                    // The finally block clears the flag even when the search throws; otherwise
                    // every later discovery call would return an empty result.
                    _searchInProgress = false;
                }
            }, default);
        }
    }
}
