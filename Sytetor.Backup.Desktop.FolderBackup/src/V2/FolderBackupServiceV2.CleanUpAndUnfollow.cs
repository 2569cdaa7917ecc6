/*
 * Removes outdated files and folders, and stops following one monitored subfolder. The cleanup
 * runs the file pass before the folder pass and logs how long each takes; a failure is logged and
 * not rethrown. Unfollowing disables the folder's subfolders and files, then the folder itself,
 * saves it, and reports it to the cloud under the active installation's cloud id.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using System.IO;

namespace Sytetor.Backup.Desktop.FolderBackup.V2
{
    public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
    {
        /// <summary>
        /// Cleans outdated files and folders.
        /// </summary>
        /// <returns></returns>
        private async Task CleanOutdatedFileAndFoldersAsync()
        {
            try
            {
                var start = DateTime.Now;

                // If this throws, the folder pass is skipped and only the error is logged.
                await _fileManager.ClearOutdatedFilesAsync();

                var finish = DateTime.Now;

                Logger.LogInformation("Outdated files cleanup time: {log}", finish - start);

                await _folderManager.ClearOutdatedFolderAsync();

                // The folder duration is measured from the end of the file pass, so the two logged
                // times do not overlap.
                Logger.LogInformation("Outdated folders cleanup time: {log}", DateTime.Now - finish);
            }
            catch (Exception ex)
            {
                // Errors are swallowed, so callers always see a completed task.
                Logger.LogError(ex, "An error occurred while deleting outdated files and folders!");
            }
        }

        /// <summary>
        /// Stops following the managed subfolder whose id is carried by <paramref name="request"/>.
        /// </summary>
        /// <param name="request">Service request holding the folder id.</param>
        /// <returns>An awaitable task with whether the folder has been unfollowed.</returns>
        public async Task<IServiceResponse<bool>> UnfollowFolderAsync(IServiceRequest<long> request)
        {
            var folderId = request.Data;

            var unfollowed = false;

            var folder = await _folderRepo.GetAsync(folderId);

            // A missing folder, a root folder (no ParentId) or one not in full monitoring leaves
            // unfollowed false and changes nothing.
            if (folder is not null && folder.ParentId.HasValue
                && folder.MonitoringStatus == ManagedFileSystemEntryMonitoringStatus.FullMonitoring)
            {
                // Construct folder directory path
                var folderPath = string.Concat(folder.Path, Path.DirectorySeparatorChar);

                // Stop monitoring sub folders and files.
                await ChangeFoldersStatus(folderPath, ManagedFileSystemEntryMonitoringStatus.FullMonitoring, ManagedFileSystemEntryMonitoringStatus.Disable);

                await ChangeFilesStatus(folderPath, ManagedFileSystemEntryMonitoringStatus.FullMonitoring, ManagedFileSystemEntryMonitoringStatus.Disable);

                // The children are disabled first; the folder's own status is saved after them.
                folder.MonitoringStatus = ManagedFileSystemEntryMonitoringStatus.Disable;

                await _folderRepo.UpdateAsync(folder);

                // This is set before the cloud call, but an exception from that call still
                // propagates instead of returning this result.
                unfollowed = true;

                // The installation service is resolved once and then kept for later calls.
                _installationService ??= Context.Services.ServiceScope.Resolve<IInstallationService>();

                var installationResponse = await _installationService.GetActiveInstallationAsync(Context.MessageFactory.CreateServiceRequest(this));

                // A folder with no CloudId is reported as 0.
                Logger.LogDebug("{folderName} is synching to Cloud...", folder.Name);

                // Inform cloud that folder is not followed anymore.
                await _unfollowFolderApiClient.CreateAsync(folder.CloudId.GetValueOrDefault(), installationResponse.Data.CloudId);

                Logger.LogDebug("{folderName} synched to Cloud...", folder.Name);
            }

            return Context.MessageFactory.CreateServiceResponse(this, unfollowed);
        }
    }
}
