/*
 * Runs the folder backup module: it wires up the folder backup service, a reinstall service, a
 * diagnostic task handler and an index fixer, and maps the module's initialize, start, stop, pause
 * and resume steps onto the service. Starting the module also launches one background loop that
 * checks the backup mode, the schedule and the quota state about once a second and calls a manual
 * synchronization when a sync is due. A pending reinstall can hold back the start. When the
 * reinstall finishes successfully, its completion callback starts the service and the loop. An
 * application status change to RequiresAvailableQuota also triggers a start.
 */
using Sytetor.Backup.Desktop.FolderBackup.Components.Diagnostics;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Component.Management;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.FolderBackup.Components.DataCorrection;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.FolderBackup
{
    public class FolderBackupModule : ModuleBase<IFolderBackupContext>, IFolderBackupModule
    {
        private readonly IConsumer<ApplicationStatusChangedEvent> _applicationStatusChangeConsumer;
        private readonly IFolderBackupService _folderBackupService;
        private readonly IReinstallService _reinstallService;
        private readonly IManagementService _managementService;
        private readonly RegularSynchronizationDiagnosticTaskHandler _regularSynchronizationDiagnosticTaskHandler;
        private readonly IFileSystemIndexFixer _fileSystemIndexFixer;
        /// <summary>
        /// Created inside the loop task each time a new loop starts, so it only exists once
        /// StartAsync has launched a loop.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// The current sync loop; StartAsync checks it so that a new loop is launched only when
        /// there is none or the previous one has ended.
        /// </summary>
        private Task? _scheduleTask;

        public FolderBackupModule(ILifetimeScope lifetimeScope, IConsumer<ApplicationStatusChangedEvent> applicationStatusChangeConsumer, IFolderBackupService folderBackupService, IReinstallService reinstallService, IManagementService managementService, RegularSynchronizationDiagnosticTaskHandler regularSynchronizationDiagnosticTaskHandler, IFileSystemIndexFixer fileSystemIndexFixer) : base(lifetimeScope)
        {
            // Property Initializations
            Id = Guid.Parse("{821D3CDE-3B13-4EE3-8BCC-AB4499CEE881}");
            Name = "Folder Backup Module";
            RequiredLicense = LicenseType.Professional;
            Status = ModuleStatus.Stopped;

            _applicationStatusChangeConsumer = applicationStatusChangeConsumer;
            _folderBackupService = folderBackupService;
            _reinstallService = reinstallService;
            _managementService = managementService;
            _regularSynchronizationDiagnosticTaskHandler = regularSynchronizationDiagnosticTaskHandler;
            _fileSystemIndexFixer = fileSystemIndexFixer;

            // When a reinstall succeeds, this runs the private StartAsync, which starts the
            // service and the loop. It does not run StartInternalAsync, so base.StartInternalAsync
            // is not called on this path.
            _reinstallService.OnCompletion = async (res, ex) =>
            {
                if (res)
                    await StartAsync();
            };
        }


        /// <summary>
        /// Passes false for the same argument that StartInternalAsync fills from the installation's
        /// OverwriteExistingFiles setting.
        /// </summary>
        public async Task ReinstallModuleAsync()
        {
            await _reinstallService.ReinstallAsync(false);
        }

        protected override async Task<bool> InitializeInternalAsync(object requester)
        {
            // Registers the diagnostic task handler with the management service before anything
            // else is set up.
            var taskHandlerMessage = Context.MessageFactory.CreateServiceRequest<RegularSynchronizationDiagnosticTaskHandler>(this, _regularSynchronizationDiagnosticTaskHandler);
            await _managementService.RegisterManagementTaskHandlerAsync(taskHandlerMessage);

            await _applicationStatusChangeConsumer.StartAsync(ApplicationStatusChangedEvent.TopicKey.ToString(), 1, HandleApplicationStatusChangeAsync);

            // Corrupt index data is repaired before base initialization runs, so it happens before
            // the module can be started.
            await _fileSystemIndexFixer.FixCorruptDataAsync();

            return await base.InitializeInternalAsync(requester);
        }

        protected override async Task<bool> StartInternalAsync(object requester)
        {
            // The reinstall service must be initialized before its InstallStatus is read below.
            await _reinstallService.InitializeAsync();

            // Only an unfinished reinstall is resumed here, and it uses the overwrite choice
            // stored on the installation.
            if (Context.Runtime.ActiveInstallation.InstallationType == InstallationType.Reinstall && Context.Runtime.ActiveInstallation.InstallationStatus != InstallationStatus.Ok)
                (await _reinstallService.ReinstallAsync(Context.Runtime.ActiveInstallation.OverwriteExistingFiles)).ThrowIfFailedOrNot(true, "Reinstall preparation has failed!");

            // While a reinstall is still running, the method reports success without starting the
            // service. The OnCompletion callback set in the constructor does the start later.
            if (_reinstallService.InstallStatus == ReinstallStatus.InProgress)
                return true;

            var success = await StartAsync();

            if (success)
                success = await base.StartInternalAsync(requester);

            return success;
        }

        private async Task<bool> StartAsync()
        {
            // The module Status becomes Running only when the service reports success, but the
            // loop is launched either way.
            var startResponse = await _folderBackupService.StartAsync(Context.MessageFactory.CreateServiceRequest(this));
            if (startResponse.Data)
                Status = ModuleStatus.Running;

            // TaskStatus values from RanToCompletion upward are the final states (completed,
            // canceled, faulted), so a finished loop of any kind is replaced.
            if (_scheduleTask is null || _scheduleTask.Status >= TaskStatus.RanToCompletion)
            {
                _scheduleTask = Task.Run(async () =>

                {
                    _cts = new CancellationTokenSource();
                    var ct = _cts.Token;

                    // MinValue makes the first pass eligible to sync at once, after the initial
                    // five-second wait.
                    DateTime lastSyncDate = DateTime.MinValue;
                    await Task.Delay(TimeSpan.FromSeconds(5), ct);
                    while (!ct.IsCancellationRequested)
                    {
                        try
                        {
                            var skipSync = false;
                            // In the quota state with the cloud online, syncs are throttled to the
                            // larger of one hour and the backup period. For example, with a
                            // 30-minute period the window is 3600 s, so after a sync at 10:00 no
                            // new sync is triggered before 11:00.
                            if (Context.Runtime.Application.Status == ApplicationStatus.RequiresAvailableQuota &&
                                Context.Runtime.CloudServiceStatus == CloudServiceStatus.Online)
                            {
                                if (lastSyncDate > DateTime.Now.AddSeconds(-Math.Max(3600, Context.Runtime.MonitoredFilesBackupSettings.BackupPeriod.TotalSeconds)))
                                {
                                    Logger.LogDebug(
                                        "Skipping sync triggering. The app status is {ApplicationStatusRequiresAvailableQuota} and at least {TotalSeconds} didn't pass since the last backup start: {lastSyncDate}..",
                                        ApplicationStatus.RequiresAvailableQuota,
                                        TimeSpan.FromSeconds(Math.Max(3600, Context.Runtime.MonitoredFilesBackupSettings.BackupPeriod.TotalSeconds)),
                                        lastSyncDate);
                                    skipSync = true;
                                }
                            }

                            if (!skipSync && this.IsRunning())
                            {
                                // A sync is due when the mode is not Default or Periodic, or when
                                // at least one full BackupPeriod has passed since the last sync
                                // started.
                                if (Context.Runtime.MonitoredFilesBackupSettings.BackupMode is not (MonitoredFilesBackupMode.Default or MonitoredFilesBackupMode.Periodic)
                                    || lastSyncDate <= DateTime.Now - Context.Runtime.MonitoredFilesBackupSettings.BackupPeriod)
                                {
                                    // This applies only in Scheduled mode. A pass is skipped when
                                    // the current time is outside every one of today's windows, or
                                    // when a sync started less than 60 seconds ago. If today has
                                    // no windows, All returns true, so no sync runs.
                                    var outsideSchedule = Context.Runtime.MonitoredFilesBackupSettings.BackupMode ==
                                                          MonitoredFilesBackupMode.Scheduled &&
                                                          (Context.Runtime.MonitoredFilesBackupSettings
                                                               .GetTodaysSchedule(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2))
                                                               .All(schedule => DateTime.Now < schedule.Start || DateTime.Now > schedule.End)
                                                           || (lastSyncDate > DateTime.Now.AddSeconds(-60)));

                                    if (!outsideSchedule)
                                    {
                                        await _folderBackupService.ManualSynchronizeAsync();
                                        // The timestamp is taken after ManualSynchronizeAsync
                                        // completes, so the intervals above are measured from the
                                        // end of each manual sync.
                                        lastSyncDate = DateTime.Now;
                                    }
                                }
                            }

                            // Every supported mode polls once a second. Any other mode throws, and
                            // the general catch below logs it and waits one second before the next
                            // pass.
                            await Task.Delay(Context.Runtime.MonitoredFilesBackupSettings.BackupMode switch
                                {
                                    MonitoredFilesBackupMode.Default or MonitoredFilesBackupMode.Periodic => TimeSpan.FromSeconds(1),
                                    MonitoredFilesBackupMode.Scheduled => TimeSpan.FromSeconds(1),
                                    _ => throw new ArgumentOutOfRangeException()
                                },
                                ct);
                        }
                        catch (TaskCanceledException) { }

                        catch (Exception ex)
                        {
                            Logger.LogError(ex, "Folder backup sync loop pass failed.");
                            // Waits briefly so that a failure that keeps repeating does not spin
                            // the loop.
                            await Task.Delay(TimeSpan.FromSeconds(1), ct);
                        }
                    }
                });
            }

            return startResponse.Data;
        }

        protected override async Task<bool> StopInternalAsync(object requester)
        {
            // Stop, pause and resume follow one pattern: call the service, run the base step only
            // if the service succeeded, and return the combined result.
            var success = (await _folderBackupService.StopAsync(Context.MessageFactory.CreateServiceRequest(requester))).Data;
            if (success)
                success = await base.StopInternalAsync(requester);

            return success;
        }

        protected override async Task<bool> PauseInternalAsync(object requester)
        {
            var success = (await _folderBackupService.PauseAsync(Context.MessageFactory.CreateServiceRequest(requester))).Data;
            if (success)
                success = await base.PauseInternalAsync(requester);

            return success;
        }

        protected override async Task<bool> ResumeInternalAsync(object requester)
        {
            var success = (await _folderBackupService.ResumeAsync(Context.MessageFactory.CreateServiceRequest(requester))).Data;
            if (success)
                success = await base.ResumeInternalAsync(requester);

            return success;
        }

        private async Task HandleApplicationStatusChangeAsync(ApplicationStatusChangedEvent @event)
        {

            // Only a change to RequiresAvailableQuota reacts here. The string argument selects a
            // StartAsync overload that takes a requester, not the private parameterless one.
            if (@event.NewValue == ApplicationStatus.RequiresAvailableQuota)
                await StartAsync("Self");

        }
    }
}
