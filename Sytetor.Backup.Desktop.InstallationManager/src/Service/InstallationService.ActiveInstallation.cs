/*
 * Manages which stored installation is the active one: it reads the active id from configuration,
 * activates an installation after reporting it to the cloud service, changes its local user name,
 * and tears it down again. Each public method runs its body through TryServiceResponseAsync and
 * returns the body's result in a service response. The active id lives in two places that are kept
 * in step: the repository row and Context.Configuration.ClientPolicy.ActiveInstallationId, which
 * is written back through the configuration service. Context.Runtime holds the in-memory copy
 * (ActiveInstallation, CurrentOsUser, key state) that is refreshed after each change.
 */
using Autofac;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Behavior;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.InstallationManager.Service
{
    public partial class InstallationService : ServiceBase<IInstallationContext>, IInstallationService
    {
        /// <summary>
        /// Resolves the active installation by reading the configuration row directly, not
        /// Context.Configuration, and returns null when no installation has that id.
        /// </summary>
        public async Task<IServiceResponse<Installation?>> GetActiveInstallationAsync(IServiceRequest request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                var activeInstallationIdProperty = await _configurationRepository.FirstOrDefaultAsync(
                    item => item.Key == "Global:ClientPolicy:ActiveInstallationId");

                // A missing property or a null value falls back to "-1", so the lookup below runs
                // with Id -1.
                var activeInstallationId = int.Parse(activeInstallationIdProperty?.Value ?? "-1");

                var activeInstallation = await _installationRepository.FirstOrDefaultAsync(installation =>
                    installation.Id == activeInstallationId);

                return activeInstallation;
            });
        }

        /// <summary>
        /// Activates an installation: the cloud id comes first, then the local row, then
        /// configuration and the runtime state, so the saved active id always points at a row that
        /// was just created or updated.
        /// </summary>
        public async Task<IServiceResponse<bool>> SetActiveInstallationAsync(IServiceRequest<Installation> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                ValidateInstallationRequest(request);

                // The installation is reported to the cloud service; the id it answers becomes the
                // installation's cloud id.
                var installationInfo = await _installationApiClient.ReportInstallationAsync(request.Data);
                // Stops before anything local is written when the cloud service returns no info.
                installationInfo.ThrowIfNull("Couldn't get installation id from cloud service!");
                request.Data.CloudId = installationInfo.Id;

                // The local row with that cloud id is updated; with none, the request's installation
                // becomes the row, created when its Id is zero.
                var installation = await _installationRepository.FirstOrDefaultAsync(item => item.CloudId == request.Data.CloudId) ?? request.Data;
                // An existing row keeps its user; only a row without one gets the current account
                // user.
                installation.User ??= Context.Runtime.CurrentAccountUser;
                // Id 0 marks a row that is not stored yet. For example, a fresh request with Id 0
                // and no match by cloud id is created, and the id it receives is the one written
                // to configuration below.
                installation = installation.Id == 0
                    ? await _installationRepository.CreateAsync(installation)
                    : await _installationRepository.UpdateAsync(installation);

                this.Context.Configuration.ClientPolicy.ActiveInstallationId = installation.Id;
                var saveRequest = request.Reuse(this.Context.Configuration);
                var saveResult = await this._configurationService.CreateOrUpdateGlobalConfigurationAsync(saveRequest);
                // Fails unless the save response succeeded and its data is true.
                saveResult.ThrowIfFailedOrNot(true, "Couldn't save configuration!");
                // The runtime gets the request's object, not the row loaded by cloud id.
                this.Context.Runtime.ActiveInstallation = request.Data;
                // The installation's encryption key is recovered or registered, as at start.
                this.Context.Runtime.HasEncryptionKey = await _keyManager.RecoverOrRegisterKeyAsync();
                // The folders picked for a reinstall are the ones the reinstall service restores.
                if (request.Data.InstallationType == InstallationType.Reinstall)
                {
                    this.Context.Runtime.ReInstallFolders = request.Data.Folders;
                }
                // A null, empty or whitespace name falls back to the process user's name.
                this.Context.Runtime.CurrentOsUser = string.IsNullOrWhiteSpace(request.Data.LocalUserName)
                    ? Environment.UserName
                    : request.Data.LocalUserName;

                return true;
            });
        }

        /// <summary>
        /// Sets the local OS user name stored on the active installation and applies it to the
        /// runtime.
        /// </summary>
        public async Task<IServiceResponse<bool>> SetLocalUserNameForActiveInstallationAsync(IServiceRequest<string> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                ValidateInstallationRequest(request);

                var activeInstallation = await _installationRepository.FirstOrDefaultAsync(installation =>
                    installation.Id == this.Context.Configuration.ClientPolicy.ActiveInstallationId);

                // Fails when the configured active id matches no row, for example after
                // DeleteActiveInstallationAsync has set it to 0.
                activeInstallation.ThrowIfNull("No active installation found!");

                activeInstallation.LocalUserName = request.Data;

                (await UpdateInstallationAsync(request.Reuse(activeInstallation, this))).ThrowIfFailedOrNot(
                    true, "Unable to save the installation!");

                // The runtime copy and CurrentOsUser change only after the save has succeeded.
                this.Context.Runtime.ActiveInstallation = activeInstallation;
                this.Context.Runtime.CurrentOsUser = string.IsNullOrWhiteSpace(activeInstallation.LocalUserName)
                    ? Environment.UserName
                    : activeInstallation.LocalUserName;

                return true;
            });
        }

        /// <summary>
        /// Deactivates the active installation: it stops the application, removes backup data,
        /// optionally removes database backup tasks, monitored folders and the cloud token, clears
        /// the active id in configuration, and marks the row Deactivated.
        /// </summary>
        public async Task<IServiceResponse<bool>> DeleteActiveInstallationAsync(IServiceRequest<InstallationDeleteOptions> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                ValidateInstallationRequest(request);

                var activeInstallation = await _installationRepository.FirstOrDefaultAsync(installation =>
                    installation.Id == this.Context.Configuration.ClientPolicy.ActiveInstallationId);

                activeInstallation.ThrowIfNull("There is already no active installation!");

                var stopApplicationResponse = await this.Context.Services.RuntimeService.StopApplicationAsync(
                    this.Context.MessageFactory.CreateServiceRequest(
                        this,
                        new ApplicationStopRequest(ApplicationStatus.InstallationDeactivated)
                    )
                );
                // The application is stopped before any data is removed; if stopping fails,
                // nothing below runs.
                stopApplicationResponse.ThrowIfFailed("Can not delete current installation!");

                var rootFoldersRequest = this.Context.MessageFactory.CreateServiceRequest(
                    this,
                    this.Context.Services.FolderBackupService.Context.MessageFactory.CreateRootFoldersQuery(AssetOriginFilter.Any));
                var rootFolderResponse = await this.Context.Services.FolderBackupService.GetRootFoldersAsync(rootFoldersRequest);

                // Each root folder, of any origin, is removed in turn; the first failure throws,
                // and folders already removed stay removed.
                foreach (var rootFolder in rootFolderResponse.Data)
                {
                    var deleteRootFlderResponse = await this.Context.Services.FolderBackupService.RemoveAsync(
                        request.Reuse(this.Context.Services.FolderBackupService.Context.ObjectFactory.CreateRemoveFolderRequest(
                            rootFolder.Id, false,false)));
                    deleteRootFlderResponse.ThrowIfFailed("Can not delete current installation!");
                }

                await TruncateTablesAsync(new[]
                {
                    "PartInfo", "UploadTasks", "RestoreData", "RestoreTasks", "ReinstallTasks"
                });

                if (request.Data.DeleteDatabaseBackupTasks)
                {
                    await TruncateTablesAsync(new[]
                    {
                        "DbBackupHistory",
                        "DatabaseBackupItem",
                        "DatabaseBackupTask",
                        "TaskSchedule",
                        "TaskParameter",
                        "TaskBase"
                    });

                    // The scheduler database is a separate SQLite file,
                    // WorkspacePath/Data/quartz.db, outside the repository's tables.
                    var databaseBackupSchedulerDbPath = Path.Join(Context.Runtime.WorkspacePath, "Data", "quartz.db");
                    var databaseBackupSchedulerDbPathExists = System.IO.File.Exists(databaseBackupSchedulerDbPath);
                    // When the file is missing it is skipped and not created; otherwise the create
                    // script from the data access service runs against it once.
                    if (databaseBackupSchedulerDbPathExists)
                    {
                        await using var connection = new SqliteConnection($"Data Source={databaseBackupSchedulerDbPath}");
                        connection.Open();
                        await using var command = connection.CreateCommand();
                        command.CommandText = Context.Services.DataAccessService.Context.ObjectFactory.QuartzDatabaseCreateScript;
                        command.ExecuteNonQuery();
                    }
                }

                if (request.Data.DeleteMonitoredFolders)
                {
                    // File history and files are cleared before any folders are deleted.
                    await TruncateTablesAsync(new[]
                    {
                        "FileHistory",
                        "File",
                    });
                    var updatedRows = true;

                    // Each pass deletes only folders that have no child rows, and the loop repeats
                    // until a pass deletes nothing. For a chain A→B→C, pass one deletes C, pass
                    // two B, pass three A, and pass four deletes 0 rows and ends the loop.
                    while (updatedRows)
                    {
                        updatedRows = await _installationRepository.ExecuteSqlCommandAsync(
                            "DELETE FROM Folder WHERE (SELECT COUNT(Id) FROM Folder F2 WHERE F2.ParentId = Folder.Id) = 0;") > 0;
                    }
                    // Truncating afterwards also clears rows that never became childless, such as
                    // a folder listed as its own parent.
                    await TruncateTablesAsync(new[]
                    {
                        "Folder"
                    });
                }

                if (request.Data.DeleteCloudToken)
                {
                    // The response from clearing the token is not checked.
                    await this.Context.Services.CommunicationService.ClearTokenAsync(
                        this.Context.MessageFactory.CreateServiceRequest(this, "Installation delete"));
                }

                // Zero means no active installation; the configuration service is allowed to
                // accept this reset only through allowActiveInstallationReset below.
                this.Context.Configuration.ClientPolicy.ActiveInstallationId = 0;
                if (request.Data.DeleteReason == InstallationDeleteReason.AnotherInstallationDetected)
                {
                    this.Context.Configuration.ClientPolicy.AnotherInstallationDetected = true;
                }

                var saveRequest = request.Reuse(this.Context.Configuration);
                var saveResult = await this._configurationService.CreateOrUpdateGlobalConfigurationAsync(saveRequest, allowActiveInstallationReset: true);
                // The encryption manager is reset before the save result is checked, so it is
                // reset even when the save failed.
                this._encryptionManager.Reset();
                saveResult.ThrowIfFailedOrNot(true, "Couldn't save configuration!");

                this.Context.Runtime.ActiveInstallation = null;
                // The row is kept and marked Deactivated, not deleted, and the result of this
                // update is not checked.
                activeInstallation.InstallationStatus = InstallationStatus.Deactivated;
                await this._installationRepository.UpdateAsync(activeInstallation);
                return true;
            });
        }

        /// <summary>
        /// Writes the installation through the repository and reports true when the repository
        /// returns a non-null result.
        /// </summary>
        public async Task<IServiceResponse<bool>> UpdateInstallationAsync(IServiceRequest<Installation> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                var dbResponse = await _installationRepository.UpdateAsync(request.Data);
                return dbResponse is not null;
            });
        }
    }
}
