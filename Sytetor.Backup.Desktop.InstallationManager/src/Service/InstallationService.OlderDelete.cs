/*
 * Deletes the active installation. It loads the installation record for the configured active id,
 * stops the application, removes every monitored root folder through the folder backup service,
 * and then clears local database tables according to the request flags. It can also run the Quartz
 * create script against quartz.db and clear the cloud token. Finally it clears the active id,
 * saves the configuration, resets the encryption manager and marks the record as deleted. A failed
 * stop, folder removal or configuration save ends the method early; otherwise it returns true.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Message;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Microsoft.Data.Sqlite;

namespace Sytetor.Backup.Desktop.InstallationManager.Service;

public partial class InstallationService : ServiceBase<IInstallationContext>, IInstallationService
{
    public async Task<bool> DeleteAsync(InstallationDeleteRequest request, CancellationToken cancellationToken = default)
    {
        ValidateInstallationRequest(request);

        var existingInstallation = await _installationRepository.FirstOrDefaultAsync(installation => installation.Id == Context.Configuration.ClientPolicy.ActiveInstallationId);
        // Nothing below runs when no record matches the configured active installation id.
        existingInstallation.ThrowIfNull("There is already no active installation!");

        var stopApplicationRequest = Context.MessageFactory.CreateServiceRequest(this, new ApplicationStopRequest(ApplicationStatus.Stopped), default);
        var stopApplicationResponse =
            await Context.Services.RuntimeService.StopApplicationAsync(stopApplicationRequest);

        // The application is stopped before anything is removed, so a failed stop leaves all
        // folders and tables as they were.
        stopApplicationResponse.ThrowIfFailed("Can not delete current installation!");

        var rootFoldersQuery = Context.MessageFactory.CreateServiceRequest(this,
            Context.Services.FolderBackupService.Context.MessageFactory.CreateRootFoldersQuery(), default);

        var rootFoldersQueryResponse =
            await Context.Services.FolderBackupService.GetRootFoldersAsync(rootFoldersQuery);

        // delete all monitored folders
        foreach (var monitoredFolder in rootFoldersQueryResponse.Data)
        {
            var removeFolderRequest = request.Reuse(Context.Services.FolderBackupService.Context.ObjectFactory.CreateRemoveFolderRequest(monitoredFolder.Id));

            var removeFolderResponse =
                await Context.Services.FolderBackupService.RemoveAsync(removeFolderRequest);

            // The first failed removal ends the loop, so the remaining root folders stay in place
            // and no tables are cleared.
            removeFolderResponse.ThrowIfFailed("Can not delete current installation!");
        }

        // These five tables are cleared on every deletion, whatever the request flags are.
        await TruncateTablesAsync("PartInfo", "UploadTasks", "RestoreData", "RestoreTasks",
                "ReinstallTasks");

        if (request.Data.DeleteDatabaseBackupTasks)
        {
            await TruncateTablesAsync("DbBackupHistory", "DatabaseBackupItem",
                "DatabaseBackupTask", "TaskSchedule", "TaskParameter", "TaskBase");

            var quartzDbPath = Path.Join(Context.Runtime.WorkspacePath, "Data", "quartz.db");

            // The script runs only when quartz.db exists under the workspace Data folder; a
            // missing file is skipped without error.
            if (System.IO.File.Exists(quartzDbPath))
            {
                await using var quartzDbConnection = new SqliteConnection("Data Source=" + quartzDbPath);

                {
                    quartzDbConnection.Open();
                    await using (var command = quartzDbConnection.CreateCommand())
                    {
                        command.CommandText =
                            Context.Services.DataAccessService.Context.ObjectFactory.QuartzDatabaseCreateScript;
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        if (request.Data.DeleteMonitoredFolders)
        {
            
            // File rows and their history are cleared before any Folder rows are deleted.
            await TruncateTablesAsync("FileHistory", "File");
            // Each pass deletes only the folders that have no children, and the loop repeats while
            // a pass deletes any rows. For a chain A→B→C, pass 1 deletes C, pass 2 deletes B, pass
            // 3 deletes A, and pass 4 deletes nothing, which ends the loop.
            while (await _installationRepository.ExecuteSqlCommandAsync("DELETE FROM Folder WHERE (SELECT COUNT(Id) FROM Folder F2 WHERE F2.ParentId = Folder.Id) = 0;", default) > 0)
            {
                // do nothing; just wait
            }

            // Clears any Folder rows the leaf passes could not reach.
            await TruncateTablesAsync("Folder");
        }

        if (request.Data.DeleteCloudToken)
        {
            var clearTokenRequest = Context.MessageFactory.CreateServiceRequest(this, "Installation delete", default);
            // The response is not checked, so a failed token clear does not stop the deletion.
            var clearTokenResponse = await Context.Services.CommunicationService.ClearTokenAsync(clearTokenRequest);
        }

        Context.Configuration.ClientPolicy.ActiveInstallationId = default;

        if (request.Data.DeleteReason == InstallationDeleteReason.NewInstallationCreated)
        {
            Context.Configuration.ClientPolicy.AnotherInstallationDetected = true;
        }
        
        var saveConfigurationRequest = request.Reuse(Context.Configuration);
        var saveConfigurationResponse =
            await _configurationService.CreateOrUpdateGlobalConfigurationAsync(saveConfigurationRequest);

        // The reset runs before the save result is checked, so it happens even when saving the
        // configuration failed.
        _encryptionManager.Reset();
        
        // If this throws, the tables have already been cleared but the installation record is
        // still not marked deleted.
        saveConfigurationResponse.ThrowIfFailedOrNot(true, "Couldn't save configuration!");
        
        Context.Runtime.ActiveInstallation = default;
        // The record is not removed; only its status changes to Deleted, and it is then persisted.
        existingInstallation.InstallationStatus = InstallationStatus.Deleted;

        await _installationRepository.UpdateAsync(existingInstallation);
        return true;
    }
}
