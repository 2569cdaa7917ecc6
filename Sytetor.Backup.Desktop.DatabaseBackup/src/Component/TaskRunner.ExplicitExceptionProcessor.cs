/*
 * Recovers a database backup item after an activity failed on it. Unless its backup file reports
 * syncing, listed error codes, types or messages first trigger a recheck of the remote record and
 * deletion of its cloud SQL file. The failure is then handed to the file exception processor for
 * the backup file, and the item is saved with the resulting file and returned with its task
 * reloaded.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class TaskRunner
        : ComponentBase<IDatabaseBackupContext>,
          ITaskRunner,
          IExceptionProcessor<DatabaseBackupItem>
    {
        async Task<DatabaseBackupItem> IExceptionProcessor<DatabaseBackupItem>.ProcessActivityExceptionAsync(
            ActivityException<DatabaseBackupItem> exception)
        {
            var item = exception.Subject;
            var backupFile = item.BackupFile;

            // When the file reports syncing, the item is returned unchanged and no remote calls or
            // saves happen.
            if (backupFile.IsSyncing("Skipping reset flow for database backup file with missing cloud-side signature"))
                return item;

            // file not found or delete error case
            if (exception.ErrorCode == 40306 || exception.ErrorCode == 40401 || exception.Type is 404 or 422 ||exception.ErrorCode is -40347 or -40346 or -40345 or 40355 or 40356 or 40309 or 40351 or 40306 || exception.Message == "The Status Is Not a Viewable" || exception.ErrorCode == 40308 || exception.Message == "The Status Is Not a Deletable")
            {
                // Only failures with error code 40308 from the lookup or delete are swallowed
                // here; any other exception leaves this method before the file handling and save
                // run.
                try
                {
                    // remote database record recheck
                    var databaseBackupItemInfo = await _databaseBackupApiClient.GetDatabaseBackupItemAsync(item.CloudId);
                    
                    // The delete runs only when the remote record exists and carries both a file
                    // id and a file.
                    if (databaseBackupItemInfo is not null && databaseBackupItemInfo.CloudFileId is not null && databaseBackupItemInfo?.CloudFile is not null)
                        await _databaseBackupFileApiClient.DeleteSqlFileAsync(databaseBackupItemInfo.CloudFileId.Value);
                }
                catch (ActivityException dex) when (dex.ErrorCode == 40308)
                {
                    // do not delete from remote db if status is not viewable
                }
            }

            // The manager is resolved from the task reference before it is cleared below.
            var taskManager = GetManager(item.DatabaseBackupTask);

            // The returned file may be null, which the null-conditional on the next id assignment
            // allows for.
            backupFile = await _fileExceptionProcessor.ProcessActivityExceptionAsync(exception.AttachSubject(backupFile));

            item.BackupFile = backupFile;
            item.BackupFileId = item.BackupFile?.Id;

            // The task is nulled only for the update and reloaded by id afterwards, so the item
            // returned still carries a task.
            item.DatabaseBackupTask = null!;

            await _taskManager.UpdateDatabaseBackupItemAsync(item);

            item.DatabaseBackupTask = await taskManager.GetDatabaseBackupTaskAsync(item.DatabaseBackupTaskId);

            return item;
        }

    }
}
