/*
 * Keeps a database backup service and its module data in step with application status and sign-in
 * state. Initialization subscribes to application status events: on a qualifying event, the
 * handler cleans up corrupt module data and then starts the service. Start launches a background
 * loop that repairs schedules about hourly once the user is signed in with an installation and an
 * encryption key. Stop and pause both stop the service. Resume restarts the service under the same
 * sign-in checks and then goes through start.
 */
using System;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Encapsulation.Message;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Task = System.Threading.Tasks.Task;

namespace Sytetor.Backup.Desktop.DatabaseBackup
{
    public class DatabaseBackupModule : ModuleBase<IDatabaseBackupContext>, IDatabaseBackupModule
    {
        /// <summary>
        /// Started in InitializeInternalAsync with a handler that runs for each application status
        /// change.
        /// </summary>
        private readonly IConsumer<ApplicationStatusChangedEvent> _applicationStatusChangeConsumer;
        private readonly IConsumer<AuthenticationStatusChangedEvent> _authenticationStatusChangeConsumer;
        private readonly IDatabaseBackupService _databaseBackupService;
        private readonly IDatabaseModuleDataManager _moduleDataManager;

        /// <summary>
        /// Handle to the background schedule loop. The loop has no exit, so once launched the task
        /// stays incomplete and later starts do not launch a second loop.
        /// </summary>
        private Task _scheduleTask;

        public DatabaseBackupModule(
            ILifetimeScope lifetimeScope,
            IConsumer<ApplicationStatusChangedEvent> applicationStatusChangeConsumer,
            IDatabaseBackupService databaseBackupService,
            IDatabaseModuleDataManager moduleDataManager,
            IConsumer<AuthenticationStatusChangedEvent> authenticationStatusChangeConsumer
            ) : base(lifetimeScope)
        {
            Id = Guid.Parse("{0F5D647E-277E-4C2B-931C-09E92677D4C2}");
            Name = "Database Backup Module";
            RequiredLicense = LicenseType.Pro;
            Status = ModuleStatus.Undefined;

            _applicationStatusChangeConsumer = applicationStatusChangeConsumer;
            _authenticationStatusChangeConsumer = authenticationStatusChangeConsumer;
            _databaseBackupService = databaseBackupService;
            _moduleDataManager = moduleDataManager;
        }

        protected override async Task<bool> InitializeInternalAsync(object requester)
        {
            // Only a warning: initialization goes on, and the event handler checks the
            // installation again before doing any work.
            if (Context.Runtime.ActiveInstallation is null)
            {
                Logger.LogWarning("Database backup module data cleanup skipped due to lack of active installation!");
            }

            // Subscription happens before base initialization, so status events can arrive before
            // Status reaches Running; the handler ignores those.
            await _applicationStatusChangeConsumer.StartAsync(ApplicationStatusChangedEvent.TopicKey.ToString(),
                1, async @event =>
                {
                    // The service starts only while the module runs, when the new status maps to
                    // Start and the user is signed in with an installation and encryption key. A
                    // faulted service is not restarted here.
                    if (Status == ModuleStatus.Running &&
                        Context.Runtime.Application.ApplicationStatusActions[@event.NewValue] == ApplicationAction.Start &&
                        Context.Runtime.ActiveInstallation != null &&
                        Context.Runtime.AuthenticationStatus == CloudServiceAuthenticationStatus.Authenticated &&
                        Context.Runtime.HasEncryptionKey == true &&
                        _databaseBackupService.Status != ComponentStatus.Faulted)
                    {
                        try
                        {
                            // A cleanup failure is logged and swallowed so the service start below
                            // is still attempted.
                            await _moduleDataManager.CleanUpCorruptDataAsync();
                        }
                        catch (Exception exception)
                        {
                            Logger.LogError(exception, "Database backup module data fix failed!");
                        }

                        try
                        {
                            // The requester captured from the InitializeInternalAsync call is
                            // reused for every later event.
                            var request = Context.MessageFactory.CreateServiceRequest(requester);
                            var response = await _databaseBackupService.StartAsync(request);
                            // An unsuccessful response is turned into an exception so it ends up
                            // in the same log path as a thrown start failure instead of escaping
                            // the event handler.
                            response.ThrowIfFailedOrNot(true, "Invalid response!");
                        }
                        catch (Exception exception)
                        {
                            Logger.LogError(exception, "Database backup service start failed!");
                        }

                    }
                });

            return await base.InitializeInternalAsync(requester);
        }

        protected override async Task<bool> StartInternalAsync(object requester)
        {

            // Launches a new loop only when none exists yet or the previous one has completed.
            if (_scheduleTask == null || _scheduleTask.IsCompleted)
            {
                _scheduleTask = Task.Run(async () =>
                {
                    // The first schedule repair is deferred an hour after start.
                    await Task.Delay(TimeSpan.FromMinutes(60));
                    while (true)
                    {
                        // While the module is not running or the user is not fully signed in, the
                        // loop polls every minute without repairing anything.
                        if (!IsRunning() || Context.Runtime.ActiveInstallation == null ||
                            Context.Runtime.AuthenticationStatus != CloudServiceAuthenticationStatus.Authenticated ||
                            Context.Runtime.HasEncryptionKey != true)
                        {
                            await Task.Delay(TimeSpan.FromMinutes(1));
                            continue;
                        }

                        try
                        {
                            await _moduleDataManager.FixSchedulesAsync();
                            // A successful repair waits an hour before the next one. For example,
                            // with a start at minute 0, repairs run at about 60 and 120 if
                            // conditions hold.
                            await Task.Delay(TimeSpan.FromMinutes(60));
                        }
                        catch (Exception exception)
                        {
                            Logger.LogError(exception, "Database backup module schedule fix failed!");
                            // A failed repair retries sooner: one failing at minute 60 is tried
                            // again at about 75.
                            await Task.Delay(TimeSpan.FromMinutes(15));
                        }
                    }
                });
            }

            // Returns without waiting for the loop, which runs independently of this call.
            return await base.StartInternalAsync(requester);
        }

        protected override async Task<bool> StopInternalAsync(object requester)
        {
            var request = Context.MessageFactory.CreateServiceRequest(requester);

            // A failed stop response throws here, so base stop processing is skipped.
            var response = await _databaseBackupService.StopAsync(request);
            response.ThrowIfFailedOrNot(true, "Invalid response!");

            return await base.StopInternalAsync(requester);
        }

        protected override async Task<bool> PauseInternalAsync(object requester)
        {
            // Pausing does not end the schedule loop; it keeps polling every minute and skips
            // repairs while IsRunning is false.
            return await StopInternalAsync(requester);
        }

        /// <summary>
        /// Resume restarts the backup service stopped by pause, then reuses the single-loop guard in StartInternalAsync.
        /// </summary>
        protected override async Task<bool> ResumeInternalAsync(object requester)
        {
            // The same sign-in and fault checks as the event handler, but without the module
            // status or status-action checks and without the data cleanup step.
            if (Context.Runtime.ActiveInstallation != null &&
                Context.Runtime.AuthenticationStatus == CloudServiceAuthenticationStatus.Authenticated &&
                Context.Runtime.HasEncryptionKey == true &&
                _databaseBackupService.Status != ComponentStatus.Faulted)
            {
                var request = Context.MessageFactory.CreateServiceRequest(requester);
                var response = await _databaseBackupService.StartAsync(request);
                response.ThrowIfFailedOrNot(true, "Invalid response!");
            }

            // Because the loop from the earlier start is still running, the guard in
            // StartInternalAsync leaves it in place rather than adding another.
            return await StartInternalAsync(requester);
        }
    }
}
