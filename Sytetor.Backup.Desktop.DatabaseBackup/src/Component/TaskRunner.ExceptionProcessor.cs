/*
 * Handles a failed activity on a database backup item by resetting its backup file and saving the
 * item again. Unless the file reports it is syncing, error code 40306 first deletes the cloud SQL
 * file linked to the item, then the file-level exception processor handles the file. The item is
 * then updated through the task manager and returned with its backup task reloaded.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;


using DatabaseBackupItem = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.DatabaseBackupItem;
using DatabaseBackupTask = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.DatabaseBackupTask;


using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class TaskRunner : ComponentBase<IDatabaseBackupContext>, ITaskRunner, IExceptionProcessor<DatabaseBackupItem>
    {
        public async Task<DatabaseBackupItem> ProcessActivityExceptionAsync(ActivityException<DatabaseBackupItem> exception)
        {
            var databaseBackupItem = exception.Subject;
            var backupFile = databaseBackupItem.BackupFile;

            // If the file is syncing, the item is returned untouched and none of the reset steps
            // below run.
            if (backupFile.IsSyncing("Skipping reset flow for database backup file with missing cloud-side signature", nameof(ProcessActivityExceptionAsync)))
                return databaseBackupItem;

            if (exception.ErrorCode == 40306)
            {
                try
                {
                    var itemInfo = await _databaseBackupApiClient.GetDatabaseBackupItemAsync(databaseBackupItem.CloudId);
                    // The delete only runs when the cloud item has both a file id and a file
                    // object.
                    if (itemInfo is not null && itemInfo.CloudFileId.HasValue && itemInfo.CloudFile is not null)
                    {
                        await _databaseBackupFileApiClient.DeleteSqlFileAsync(itemInfo.CloudFileId.Value);
                    }
                }
                catch (ActivityException ex) when (ex.ErrorCode == 40308)
                { }
            }

            var taskManager = GetManager(databaseBackupItem.DatabaseBackupTask);
            // The same exception is re-targeted at the backup file, and the file it returns,
            // possibly null, replaces the item's file.
            databaseBackupItem.BackupFile = await _fileExceptionProcessor.ProcessActivityExceptionAsync(((ActivityException)exception).AttachSubject(backupFile));
            databaseBackupItem.BackupFileId = databaseBackupItem.BackupFile?.Id;
            // The task reference is cleared before the update and reloaded by id afterwards, so
            // the returned item holds a freshly fetched task.
            databaseBackupItem.DatabaseBackupTask = null;
            await _taskManager.UpdateDatabaseBackupItemAsync(databaseBackupItem);
            databaseBackupItem.DatabaseBackupTask = await taskManager.GetDatabaseBackupTaskAsync(databaseBackupItem.DatabaseBackupTaskId);
            return databaseBackupItem;
        }
    }
}
