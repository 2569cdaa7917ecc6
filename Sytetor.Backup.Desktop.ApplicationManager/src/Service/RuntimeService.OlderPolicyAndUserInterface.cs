/*
 * Handles runtime requests from outside the service: cloud synchronization, manual or automatic
 * application status, notification removal, client policy updates, and locking the user interface.
 * Synchronization refreshes the configuration first. It sends pending files and updates
 * notifications only when that refresh succeeds and no status action is pending. It then always
 * refreshes the application status. Policy updates copy the incoming values into the client policy
 * configuration and register or unregister the shell extension assembly while doing so.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Notification;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.ApplicationManager.Service;

public partial class RuntimeService : ServiceBase<IApplicationManagerContext>, IRuntimeService
{
    /// <summary>
    /// Synchronizes files with the cloud.
    /// </summary>
    private async Task<bool> SynchronizeFilesWithCloudAsync(IServiceRequest request)
    {
        // A call that arrives while a synchronization is already marked in progress returns true
        // at once, without doing any work.
        if (_synchronizingWithCloud) return true;
        _synchronizingWithCloud = true;

        // The flag is cleared on both the success path and the exception path; otherwise a single
        // failure would make every later call return early.
        try
        {
            // Synchronize the files with the server
            if (await _configurationManager.RefreshConfigurationAsync() && Context.Runtime.Application.StatusAction == ApplicationAction.None)
            {
                // Send all unsent files for synchronization
                var synchTask = await _folderBackupService.ManualSynchronizeAsync();
                // Failures from either step propagate to the catch below, so the status refresh
                // that follows is skipped.
                synchTask.ThrowIfFailed("Invalid response!");

                // Refresh notifications
                var updateNotificationsTask = await _rwDetectionService.UpdateNotificationsAsync(request);
                updateNotificationsTask.ThrowIfFailed("Invalid response!");
            }

            // Refresh the application status
            await RefreshApplicationStatusInternalAsync(true);

            _synchronizingWithCloud = false;
            return true;
        }
        catch
        {
            // Clear the guard before rethrowing so the caller still sees the original exception.
            _synchronizingWithCloud = false;
            throw;
        }
    }

    public async Task<bool> SetStatusAsync(IServiceRequest<ApplicationStatus?> request)
    {
        // A null value means switching back to automatic mode; the current status itself is left
        // unchanged.
        if (request.Data == null)
        {
            Context.Runtime.Application.StatusMode = ApplicationStatusMode.Automatic;
        }
        else
        {
            var statusRequest = Context.MessageFactory.CreateApplicationStatusChangeRequestMessage(this, request.Data.Value, ApplicationStatusMode.Manual, $"Enforced by {request.Source}");
            await _statusManager.SetApplicationStatusAsync(statusRequest);
        }

        // With null data this compares the status to itself and returns true. With a value, it
        // returns true only if the status manager ended up at the requested status.
        return Context.Runtime.Application.Status == (request.Data ?? Context.Runtime.Application.Status);
    }

    public async Task<bool> RemoveNotificationAsync(IServiceRequest<Guid> request)
    {
        var notification = Context.Runtime.Notifications.FirstOrDefault(notification => notification.Id == request.Data);

        if (notification == null)
        {
            // A missing id counts as success, so removing the same notification twice does not
            // report a failure.
            Logger.LogDebug("The notification does not already exist. Id: {Data}", request.Data);
            return true;
        }

        // The result is whatever the notifications collection reports from Remove.
        return Context.Runtime.Notifications.Remove(notification);
    }

    public async Task<bool> UpdateClientPoliciesAsync(IServiceRequest<IClientPolicy> request)
    {
        // If Update returns false, the exception it provides through the out parameter is thrown;
        // otherwise the method returns true.
        if (!Context.Configuration.ClientPolicy.Update(this, newConfiguration =>
        {
            // Client policies that target all users
            newConfiguration.LanguageCode = request.Data.LanguageCode;
            newConfiguration.DownloadBandwidth = request.Data.DownloadBandwidth;
            newConfiguration.UploadBandwidth = request.Data.UploadBandwidth;

            // Execute Regasm.exe to install or uninstall the shell extension for directory backup
            newConfiguration.ShellExtensionsEnabled = request.Data.ShellExtensionsEnabled;
            var shellExtensionPath = Path.Join(Context.Runtime.ExecutionPath, "ExternalLibraries", "Sytetor.Backup.Desktop.Windows.ShellExtensions.dll");

            // This runs inside the update callback, so every policy update reruns RegAsm:
            // /codebase registers the assembly and /u unregisters it.
            Context.Runtime.ExecuteProcess("C:\\Windows\\Microsoft.NET\\Framework64\\v4.0.30319\\RegAsm.exe", newConfiguration.ShellExtensionsEnabled ? $"/codebase \"{shellExtensionPath}\"" : $"/u \"{shellExtensionPath}\"");

            // File backup modes
            newConfiguration.MonitoredFilesBackupMode = request.Data.MonitoredFilesBackupMode;
            // Instant mode ignores the requested period and stores a fixed five-minute period;
            // other modes keep the requested value.
            newConfiguration.MonitoredFilesBackupPeriod = newConfiguration.MonitoredFilesBackupMode == MonitoredFilesBackupMode.Instant ? TimeSpan.FromMinutes(5) : request.Data.MonitoredFilesBackupPeriod;
            newConfiguration.MonitoredFilesBackupSchedule = request.Data.MonitoredFilesBackupSchedule;
            newConfiguration.MonitoredFilesBackupScheduleDays = request.Data.MonitoredFilesBackupScheduleDays;
            newConfiguration.MonitoredFilesInstantBackupExtensionsFilter = request.Data.MonitoredFilesInstantBackupExtensionsFilter;

            // Control flags
            newConfiguration.OverrideOrganizationalBackupModeSettings = request.Data.OverrideOrganizationalBackupModeSettings;

            // Metadata
            newConfiguration.UpdateDate = DateTime.Now;
        }, out var ex, true))
            throw ex;

        return true;
    }

    public bool SetIsUserInterfaceLocked(IServiceRequest<string> request)
    {
        // The assignment also yields the returned value. The interface is locked when the supplied
        // string differs from the configured password and unlocked when they are equal.
        return Context.Runtime.IsUserInterfaceLocked = request.Data != Context.Configuration.AccountPolicy.UserInterfacePassword;
    }

    public async Task<KnownUserProfile> GetUserInformationAsync(IServiceRequest<KnownUserProfile> request)
    {
        // The request is ignored, and the type's default value is returned.
        return default;
    }
}
