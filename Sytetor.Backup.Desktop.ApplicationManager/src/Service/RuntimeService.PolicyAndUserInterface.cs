/*
 * Serves runtime requests for notifications, client policy, license data, interface locking and
 * the update download path. Each method runs its work inside TryServiceResponse and turns the
 * result into a task. The methods share state only through Context: Runtime holds the
 * notifications, the lock flag, the execution path and the platform, while Configuration holds the
 * client policy, account policy and license. No method needs another to run first.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Notification;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.ApplicationManager.Service
{
    public partial class RuntimeService : ServiceBase<IApplicationManagerContext>, IRuntimeService
    {
        public Task<IServiceResponse<bool>> DeleteApplicationNotificationAsync(IServiceRequest<Guid> request)
            => TryServiceResponse(() =>
            {
                // Matches on Id with FirstOrDefault, so if two notifications share an Id only the
                // first one is removed.
                Notification notification = Context.Runtime.Notifications.FirstOrDefault(notification => notification.Id == request.Data);
                if (notification is null)
                {
                    Logger.LogDebug("The notification does not already exist. Id: {Data}", request.Data);
                    // A missing notification counts as success, so deleting the same Id twice
                    // returns true both times.
                    return true;
                }
                return Context.Runtime.Notifications.Remove(notification);
            }).AsTaskResult();

        public async Task<IServiceResponse<bool>> UpdateClientPolicyAsync(IServiceRequest<IClientPolicy> request) =>
            await TryServiceResponse(() =>
            {
                // The lambda fills in the new policy. When Update returns false, the component
                // exception it hands back is thrown.
                if (!Context.Configuration.ClientPolicy.Update(this, newConfiguration =>
                {
                    newConfiguration.LanguageCode = request.Data.LanguageCode;
                    newConfiguration.DownloadBandwidth = request.Data.DownloadBandwidth;
                    newConfiguration.UploadBandwidth = request.Data.UploadBandwidth;
                    newConfiguration.ShellExtensionsEnabled = request.Data.ShellExtensionsEnabled;
                    string shellExtensionsPath = System.IO.Path.Join(Context.Runtime.ExecutionPath, "ExternalLibraries", "Sytetor.Backup.Desktop.Windows.ShellExtensions.dll");
                    // RegAsm runs on every policy update, not only when the flag changes:
                    // /codebase registers the extension when it is enabled and /u unregisters it
                    // otherwise. The process starts inside the update lambda, before the remaining
                    // fields are copied.
                    Context.Runtime.ExecuteProcess(@"C:\Windows\Microsoft.NET\Framework64\v4.0.30319\RegAsm.exe", newConfiguration.ShellExtensionsEnabled ? $@"/codebase ""{shellExtensionsPath}""" : $@"/u ""{shellExtensionsPath}""");
                    newConfiguration.MonitoredFilesBackupMode = request.Data.MonitoredFilesBackupMode;
                    // Default mode always stores five minutes and ignores the requested period.
                    // Any other mode keeps the value from the request.
                    newConfiguration.MonitoredFilesBackupPeriod = newConfiguration.MonitoredFilesBackupMode is MonitoredFilesBackupMode.Default ? TimeSpan.FromMinutes(5) : request.Data.MonitoredFilesBackupPeriod;
                    newConfiguration.MonitoredFilesBackupSchedule = request.Data.MonitoredFilesBackupSchedule;
                    newConfiguration.MonitoredFilesBackupScheduleDays = request.Data.MonitoredFilesBackupScheduleDays;
                    newConfiguration.MonitoredFilesInstantBackupExtensionsFilter = request.Data.MonitoredFilesInstantBackupExtensionsFilter;
                    newConfiguration.OverrideOrganizationalBackupModeSettings = request.Data.OverrideOrganizationalBackupModeSettings;
                    // Stamped with local time, not UTC.
                    newConfiguration.UpdateDate = DateTime.Now;
                }, out ComponentExceptionBase ex))
                {
                    throw ex;
                }
                return true;
            }).AsTaskResult();

        public async Task<IServiceResponse<License>> GetLicenseInformationAsync(IServiceRequest request) => await TryServiceResponseAsync(async () => Context.Configuration.ServiceLicense);

        /// <summary>
        /// Always sets the flag and returns true, the value assigned.
        /// </summary>
        public async Task<IServiceResponse<bool>> LockUserInterfaceAsync(IServiceRequest request)
            => await TryServiceResponse(() => Context.Runtime.IsUserInterfaceLocked = true).AsTaskResult();

        public async Task<IServiceResponse<bool>> UnlockUserInterfaceAsync(IServiceRequest<string> request)
            => await TryServiceResponse(() =>
            {
                // The response carries the resulting lock state, not whether the password matched.
                // A wrong password locks the interface and returns true, while a match unlocks it
                // and returns false.
                if (request.Data != Context.Configuration.AccountPolicy.UserInterfacePassword)
                {
                    return Context.Runtime.IsUserInterfaceLocked = true;
                }
                else
                {
                    return Context.Runtime.IsUserInterfaceLocked = false;
                }
            }).AsTaskResult();

        public Task<IServiceResponse<string>> GetAppUpdatePathAsync(IServiceRequest request)
            => TryServiceResponse(() =>
            {
                // Only Windows gets a path. An x86 OS architecture selects the x86 download, and
                // every other architecture, Arm64 included, gets the x64 path.
                if (Context.Runtime.CurrentPlatform is Platform.Windows)
                {
                    return System.Runtime.InteropServices.RuntimeInformation.OSArchitecture is System.Runtime.InteropServices.Architecture.X86 ? Context.Configuration.ServiceLicense.DownloadPath_x86 : Context.Configuration.ServiceLicense.DownloadPath_x64;
                }
                else
                {
                    // Any platform other than Windows throws, even though the message names the
                    // architecture rather than the platform.
                    throw Context.MessageFactory.CreateComponentException(this,
                        $"Sytetor.Backup.Desktop is not supported on the operating system architecture. Architecture: {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}");
                }
            }).AsTaskResult();
    }
}
