/*
 * Specializes the shared task manager for the UsnBlob storage vendor. On task creation it forces
 * versioning off with zero retention, then delegates to the base. When the base reports that a
 * UsnBlob task's item list changed, it finds undeleted items whose database name is no longer in
 * the task's list. It asks the cloud service about each of them and passes the ones found there to
 * DataChangeCallback.
 */
using Sytetor.Backup.Desktop.Interoperability;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Components;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public partial class USNTaskManager : TaskManagerBase, ITaskManager
{
    public USNTaskManager(IDatabaseBackupContext context) : base(context)
    {
    }

    /// <summary>
    /// Explicit interface implementation, so this runs only through an ITaskManager reference;
    /// calls through a class reference reach the base method directly.
    /// </summary>
    async Task<TaskBase> ITaskManager.CreateTaskAsync(DatabaseBackupTaskCreateRequestData taskData)
    {
        if (taskData.StorageVendor == Stateless.Constants.UsnBlob)
        {
            // This changes the caller's request object itself before it is passed on.
            taskData.EnableVersioning = false;
            taskData.VersionRetentionTime = TimeSpan.Zero;
        }

        return await base.CreateTaskAsync(taskData);
    }

    protected override async Task<bool> AddDatabaseBackupItemListAsync(TaskBase updatedTask,
        List<string> databaseNames)
    {
        var isItemUpdated = await base.AddDatabaseBackupItemListAsync(updatedTask, databaseNames);
        if (updatedTask.StorageVendor == Stateless.Constants.UsnBlob)
        {
            // If the updated list holds a and b, an undeleted item named c counts as removed; the
            // match is an exact string Contains.
            var dbBackupItems =
                updatedTask.DataDatabaseNameList.Split(Interoperability.Constants.PipeSeperator).ToList();
            var deleteData = new DeleteUsnDatabaseList()
            {
                Databases = new List<UsnDatabaseList>()
            };

            if (isItemUpdated)
            {
                // ToList materializes the query first, so the awaits inside the loop do not run
                // against a live query over Context.Items.
                foreach (var dbBackupItem in Context.Items.Where(i =>
                             i.DatabaseBackupTaskId == updatedTask.Id &&
                             !i.IsDeleted && !dbBackupItems.Contains(i.DataDatabaseName)).ToList())
                {
                    var cloudUsnDatabase = await CloudService.GetUsnDatabaseWithDatabaseNameAsync(updatedTask.Id.ToString(), updatedTask.StorageAccountId,
                        dbBackupItem.DataDatabaseName);

                    // A zero Id is treated like null, meaning there is no cloud record to delete.
                    if (cloudUsnDatabase != null && cloudUsnDatabase.Id != 0)
                    {
                        deleteData.Databases.Add(new UsnDatabaseList()
                        {
                            OperationId = updatedTask.Id,
                            DatabaseName = cloudUsnDatabase.DatabaseName,
                          
                        });
                    }
                }

                // The callback fires only if at least one removed database was found in the cloud,
                // and it is passed the collected removed names.
                if (deleteData.Databases.Any())
                {
                    DataChangeCallback.OnDatabaseBackupItemListDeleted(updatedTask.Id,
                        deleteData.Databases.Select(d => d.DatabaseName).ToList());
                }
            }
        }

        // Returns the base result unchanged; the cloud lookups and the callback do not affect it.
        return isItemUpdated;
    }
}
