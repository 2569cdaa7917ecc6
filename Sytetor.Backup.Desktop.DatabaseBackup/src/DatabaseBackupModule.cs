/*
 * Ties a database backup service to the module's start, stop, pause and resume, and to application
 * status events. Initialization subscribes to application status changes. While the module is
 * running and the runtime is ready, each qualifying event cleans up corrupt data and then starts
 * the service. Starting the module runs the same gated cleanup-then-start sequence and launches a
 * background loop that repairs schedules about hourly. Pause and resume reuse stop and start, so
 * pausing stops the service outright.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.DatabaseBackup
{
    public class DatabaseBackupModule : ModuleBase<IDatabaseBackupContext>, IDatabaseBackupModule
    {
        private readonly IConsumer<ApplicationStatusChangedEvent> _applicationStatusChangeConsumer;
        private readonly IConsumer<AuthenticationStatusChangedEvent> _authenticationStatusChangeConsumer;
        private readonly IDatabaseBackupService _databaseBackupService;
        /// <summary>
        /// Provides the corrupt-data cleanup used before every service start, and the schedule
        /// repair run by the background loop.
        /// </summary>
        private readonly IDatabaseModuleDataManager _moduleDataManager;

        /// <summary>
        /// Holds the background schedule loop so that a later start or resume does not launch a
        /// second loop while this one is alive.
        /// </summary>
        private Task _scheduleTask;

        public DatabaseBackupModule(
            ILifetimeScope lifetimeScope,

            IConsumer<ApplicationStatusChangedEvent> applicationStatusChangeConsumer,

            IDatabaseBackupService databaseBackupService,
            IDatabaseModuleDataManager moduleDataManager,
            IConsumer<AuthenticationStatusChangedEvent> authenticationStatusChangeConsumer) : base(lifetimeScope)
        {
            // Sets a fixed identity and a Professional license requirement, and puts the module in
            // the Idle state before any lifecycle call.
            Id = Guid.Parse("{0F5D647E-277E-4C2B-931C-09E92677D4C2}");
            Name = "Database Backup Module";
            RequiredLicense = LicenseType.Professional;
            Status = ModuleStatus.Idle;

            _applicationStatusChangeConsumer = applicationStatusChangeConsumer;
            _authenticationStatusChangeConsumer = authenticationStatusChangeConsumer;
            _databaseBackupService = databaseBackupService;
            _moduleDataManager = moduleDataManager;
        }

        protected override async Task<bool> InitializeInternalAsync(object requester)
        {
            // Only logs a warning: initialization still proceeds and the subscription below is
            // registered, because the handler checks for an installation again on each event.
            if(Context.Runtime.ActiveInstallation == null)
            {
                Logger.LogWarning($"Database backup module data cleanup skipped due to lack of active installation!");
            }

            // The subscription outlives this call, so the handler runs on every event on the
            // application status topic for as long as the consumer runs.
            await _applicationStatusChangeConsumer.StartAsync(ApplicationStatusChangedEvent.TopicKey.ToString(), 1, async @event =>
            {
                // Same gate as StartInternalAsync, applied on every application status change that
                // maps to Run while the module runs, so a stopped or paused module's service stays
                // stopped. It is skipped while the service is already starting, so a start in
                // progress is not started twice.
                if (Status == ModuleStatus.Running && Context.Runtime.Application.ApplicationStatusActions[@event.NewValue] == ApplicationAction.Run && Context.Runtime.ActiveInstallation != null && Context.Runtime.AuthenticationStatus == CloudServiceAuthenticationStatus.Authenticated && Context.Runtime.HasEncryptionKey && _databaseBackupService.Status != ComponentStatus.Running)
                {
                    // A cleanup failure is logged and swallowed so that the service still gets a
                    // start attempt.
                    try
                    {
                        await _moduleDataManager.CleanUpCorruptDataAsync();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, $"Database backup module data fix failed!");
                    }

                    try
                    {
                        // Uses the requester captured at initialization, so every event-triggered
                        // start carries the original initializer as its requester.
                        var r_start = Context.MessageFactory.CreateServiceRequest(requester);
                        (await _databaseBackupService.StartAsync(r_start)).ThrowIfFailedOrNot(true);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, $"Database backup service start failed!");
                    }
                }
            });

            // Base initialization runs only after the subscription is in place.
            return await base.InitializeInternalAsync(requester);
        }

        protected override async Task<bool> StartInternalAsync(object requester)
        {
            // Requires an active installation, an authenticated cloud session and an encryption
            // key, and skips if the service already reports Running. If any of these fails, the
            // module still starts, but without its service.
            if (Context.Runtime.ActiveInstallation != null && Context.Runtime.AuthenticationStatus == CloudServiceAuthenticationStatus.Authenticated && Context.Runtime.HasEncryptionKey && _databaseBackupService.Status != ComponentStatus.Running)
            {
                try
                {
                    await _moduleDataManager.CleanUpCorruptDataAsync();
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, $"Database backup module data fix failed!");
                }

                try
                {
                    var r_start = Context.MessageFactory.CreateServiceRequest(requester);
                    (await _databaseBackupService.StartAsync(r_start)).ThrowIfFailedOrNot(true);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, $"Database backup service start failed!");
                }
            }

            // In TaskStatus, only Canceled and Faulted sort at or above Canceled. A new loop
            // therefore starts only when there is none or the previous one was canceled or
            // faulted. RanToCompletion sorts below Canceled.
            if (_scheduleTask == null || _scheduleTask.Status >= TaskStatus.Canceled)
            {
                // Not awaited: the loop runs on the thread pool and never exits by itself.
                _scheduleTask = Task.Run(async () =>
                {
                    while (true)
                    {
                        // Rechecked on every pass. When ready, the loop fixes schedules and waits
                        // 60 minutes, or waits 15 minutes after a failure. Otherwise it polls
                        // every minute, so after a logout it does no work until authentication
                        // returns.
                        if (IsRunning() && Context.Runtime.ActiveInstallation != null && Context.Runtime.AuthenticationStatus == CloudServiceAuthenticationStatus.Authenticated && Context.Runtime.HasEncryptionKey)
                        {
                            try
                            {
                                await _moduleDataManager.FixSchedulesAsync();
                                await Task.Delay(TimeSpan.FromMinutes(60));
                            }
                            catch (Exception ex)
                            {
                                Logger.LogError(ex, $"Database backup module schedule fix failed!");
                                await Task.Delay(TimeSpan.FromMinutes(15));
                            }

                            // Skips the one-minute delay below, because this branch has already
                            // waited.
                            continue;
                        }

                        await Task.Delay(TimeSpan.FromMinutes(1));
                    }
                });
            }

            return await base.StartInternalAsync(requester);
        }

        protected override async Task<bool> StopInternalAsync(object requester)
        {
            // Neither gated nor caught: an exception here, including one from the result check,
            // reaches the caller and skips the base stop. The schedule loop is not cancelled; it
            // keeps polling and does work only while IsRunning() holds.
            var r_stop = Context.MessageFactory.CreateServiceRequest(requester);
            (await _databaseBackupService.StopAsync(r_stop)).ThrowIfFailedOrNot(true);

            return await base.StopInternalAsync(requester);
        }

        protected override async Task<bool> PauseInternalAsync(object requester)
        {
            // Pausing is a full service stop.
            return await StopInternalAsync(requester);
        }

        protected override async Task<bool> ResumeInternalAsync(object requester)
        {
            // Resuming reruns the whole start path, including cleanup, the readiness gate and the
            // schedule-loop check.
            return await StartInternalAsync(requester);
        }
    }
}
