/*
 * Registers a system folder for backup. It checks that the path exists, creates a mirror directory
 * under the local backup root, and saves a Folder record. It then makes sure a watcher is running
 * for the folder and starts cloud processing if files under that path are already waiting. Each
 * failure returns an error response rather than throwing.
 */
using Autofac;
using Microsoft.EntityFrameworkCore;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Sytetor.Backup.Desktop.FolderBackup.V2
{
    public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
    {
        public async Task<IServiceResponse<Folder>> AddFolderAsync(IServiceRequest<AddFolderRequest> request)
        {
            var ures = new ServiceResponse<Folder>();

            try
            {
                var pathExists = await this.IsSystemPathExists(request.Body!.Path!);
                if (pathExists == false)
                {
                    return ures.CreateError($"Path does not exist in the system: {request.Body.Path!}");
                }

                // Settings registered for this namespace take priority; the active local-storage
                // configuration from the data layer is used only when none exist.
                var cdo = Interoperability.CliEnvironmentSettings.Encapsulation.CliEnvSettingsConfiguration.Instance.GetByAppNamespace("Sytetor.Backup.Desktop.FolderBackup.V2");
                if (cdo == null)
                {
                    cdo = await this.DataAccess.GetLocalBackupStorageActiveConfig();
                }

                // Drive colons are dropped so the source path can nest under the backup root, e.g.
                // root D:\Backup and path C:/Data/Docs give D:\Backup\C\Data\Docs.
                var folderPath = Path.Combine(cdo!.LocalBackupPath!, request.Body!.Path!.Replace("/", @"\").Replace(":", string.Empty).TrimStart('\\'));
                if (Directory.Exists(folderPath) == false)
                {
                    Directory.CreateDirectory(folderPath);
                }

                var entity = await this.DataAccess.AddFolderAsync(new Folder()
                {
                    Path = request.Body.Path!
                });

                if (entity == null)
                {
                    return ures.CreateError("Unable to add folder to database. Backup by folder failed.");
                }

                var folderId = entity.Id;
                // An existing watcher with the new record's id is reused, so at most one watcher
                // is started per folder.
                var monitoredFolder = this.listening.FirstOrDefault(f => f.Id == folderId);
                if (monitoredFolder == null)
                {
                    var monitoringResponse = await this.StartListeningFolderAsync(request.Body.Path!);
                    if (monitoringResponse == null || monitoringResponse.IsSuccessful == false)
                    {
                        // If monitoring cannot start, the saved record is removed so no folder
                        // stays registered without a watcher.
                        await this.DataAccess.DeleteFolderAsync(entity.Id);
                        var ures_message = monitoringResponse != null && monitoringResponse.IsSuccessful == false ? monitoringResponse.ToDisplay()
                            : $"Unable to initialise backup by folder. Restoring fail. No backup.";
                        return ures.CreateError(ures_message);
                    }
                    monitoredFolder = monitoringResponse!.Objects!.First();
                    // The watcher takes the database id so that later id lookups in the listening
                    // list find it.
                    monitoredFolder.Id = entity!.Id!;
                }

                // The joined path appears only in the response and is built after the save, with
                // no separator added between the two parts.
                entity!.Path = string.Join(string.Empty, monitoredFolder.BackupFolder, entity.Path);

                ures.Objects!.Add(entity);

                //if any file is waiting to be uploaded, activate it.
                var files = await this.GetFilesByPath(request.Body.Path!, MonitoringStatus.PendingCalm);
                if (files.Any())
                {
                    // Not awaited, so the response returns while pending files are processed in
                    // the background.
                    Task.Run(() => this.StartCloudProcessingPollingAsync(monitoredFolder, 1));
                }

                return ures;
            }
            catch (Exception ex)
            {
                await this.HandleServiceException(this.DefaultLogger, ex);
                // The full exception text, including the stack trace, becomes the error message.
                return ures.CreateError($"{ex}");
            }
        }
    }
}
