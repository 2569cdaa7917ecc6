/*
 * Reconciles one stored database backup task's item list with the user's selected names and the
 * names the server reports. It loads the task and its existing items, fetches the remote list
 * through the database connector, registers unseen names with the cloud API in batches, then
 * stores them locally with their cloud ids. Existing items are switched between created and
 * disabled status, and the changed ones go to UpdateDatabaseBackupItemsAsync. User notifications
 * list the added and removed names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Notification;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class TaskManager : TaskManagerBase, ITaskManager
    {
        /// <summary>
        /// Throws through the message factory when no task has the id. Returns false if the cloud
        /// returns no items for new names; otherwise it returns the status-save result, or true
        /// when no status changed.
        /// </summary>
        private async Task<bool> UpdateDatabaseBackupTask(long databaseBackupTaskId, IEnumerable<string> selectedDatabaseNames, DateTime updateSource)
        {
            var databaseBackupTask = await _databaseBackupTaskRepository.FirstOrDefaultAsync(dbt => dbt.Id == databaseBackupTaskId);

            if (databaseBackupTask == null)
            {
                throw Context.MessageFactory.CreateComponentException(this, $"DatabaseBackupTask not found.");
            }

            // The items are read through a scoped repository and turned into a list, which later
            // serves both the name comparison and the status loop.
            var existingDatabaseItems = await _databaseBackupItemRepositoryFactory.ScopeAsync(async (databaseBackupItemRepository) =>
            {
                return await databaseBackupItemRepository.FindAll(i => i.DatabaseBackupTask.Id == databaseBackupTask.Id).ToListAsync();
            });

            Logger.LogDebug("Updating database list. Task: {Id}-{TaskName}, Server: {ServerAddress}, Number of existing databases: {Count}", databaseBackupTask.Id, databaseBackupTask.Task.Name, databaseBackupTask.ServerAddress, existingDatabaseItems.Count);

            var existingDatabaseNames = existingDatabaseItems.Select(databaseItem => databaseItem.DbName).ToList();

            var remoteDatabaseNames = (await _databaseConnector.GetDatabaseListAsync(databaseBackupTask)).ToList();

            // New names are all selected and remote names, without duplicates, minus names already
            // stored. The match is exact, and trimming happens only afterwards. Example: selected
            // {a,b}, remote {b,c}, stored {c} gives new {a,b}. A selected name missing on the
            // server is still created.
            var newDatabaseNames = selectedDatabaseNames.Union(remoteDatabaseNames).Except(existingDatabaseNames).Select(databaseName => new DatabaseBackupItem()
            {
                DbName = databaseName.Trim()
            }).ToList();

            Logger.LogDebug("Updating database list. Task: {Id}-{TaskName}, Server: {ServerAddress}, Number of new databases: {Count}", databaseBackupTask.Id, databaseBackupTask.Task.Name, databaseBackupTask.ServerAddress, newDatabaseNames.Count);

            if (newDatabaseNames.Any())
            {
                Logger.LogDebug("Following Database Backup Items will be created cloud-side.. \n\t{NewDatabaseBackupItems}", string.Join("\n\t", newDatabaseNames.Select(dbbi => "'" + dbbi.DbName + "'")));

                var cloudDatabaseBackupItems = new List<DatabaseBackupItemInfo>();

                // HOTFIX 360 request maximum 200 items per call
                var newDatabaseNameCount = newDatabaseNames.Count;
                var createDatabaseItemCounter = 0;
                // Sends at most 200 names per API call. For 450 new names, the batches are 200,
                // 200 and 50, and the counter ends at 450.
                while (createDatabaseItemCounter < newDatabaseNameCount)
                {
                    var nextItemCount = Math.Min(200, newDatabaseNameCount - createDatabaseItemCounter);
                    var importDatabaseNames = newDatabaseNames.Skip(createDatabaseItemCounter).Take(nextItemCount).ToList();
                    var createdDatabaseItemsOnCloud = await _databaseBackupApiClient.CreateDatabaseBackupItemsAsync(importDatabaseNames);
                    cloudDatabaseBackupItems.AddRange(createdDatabaseItemsOnCloud);
                    createDatabaseItemCounter += nextItemCount;

                    Logger.LogDebug("{Counter}/{Total} database backup items created.", createDatabaseItemCounter, newDatabaseNameCount);
                }

                Logger.LogDebug("Following Database Backup Items created cloud-side.. \n\t{NewCloudSideDatabaseBackupItems}", string.Join("\n\t", cloudDatabaseBackupItems.Select(dbbi => $"{dbbi.Id}-'{dbbi.DatabaseName}'")));

                // An empty cloud result exits before any local insert, status change or
                // notification.
                if (!cloudDatabaseBackupItems.Any())
                {
                    return false;
                }

                foreach (var newDatabaseItem in newDatabaseNames)
                {
                    newDatabaseItem.DatabaseBackupTask = databaseBackupTask;
                    // Links each local item to the cloud item whose DatabaseName equals its
                    // trimmed name. First throws if the cloud returned no item with that name.
                    newDatabaseItem.CloudId = cloudDatabaseBackupItems.First(cdbbi => cdbbi.DatabaseName.Equals(newDatabaseItem.DbName.Trim())).Id;
                    await _databaseBackupItemRepository.CreateAsync(newDatabaseItem);
                }
            }

            var removedDatabase = new List<DatabaseBackupItem>();
            var updatedDatabases = new List<DatabaseBackupItem>();
            var result = true;

            foreach (var existingDatabaseBackupItem in existingDatabaseItems)
            {
                // An item should be enabled only when its name is both selected and reported by
                // the server. Otherwise it becomes disabled.
                var nextStatus = selectedDatabaseNames.Intersect(remoteDatabaseNames).Contains(existingDatabaseBackupItem.DbName) ? Context.Data.Lookup.DatabaseBackupStatusCreated : Context.Data.Lookup.DatabaseBackupStatusDisabled;

                // Any stored status in the active lookup set counts as created, and every other
                // status counts as disabled, so only the two-way state is compared.
                var currentStatus = Context.Data.Lookup.ActiveTaskStatusLookups.Any(lookup => lookup.Id == existingDatabaseBackupItem.StatusType.Id) ? Context.Data.Lookup.DatabaseBackupStatusCreated : Context.Data.Lookup.DatabaseBackupStatusDisabled;

                // Items whose state already matches are left untouched. The new items created
                // above are not in this list, so they are never re-evaluated here.
                if (currentStatus.Id != nextStatus.Id)
                {
                    // Only transitions into disabled are reported as removed databases.
                    if (nextStatus == Context.Data.Lookup.DatabaseBackupStatusDisabled)
                    {
                        removedDatabase.Add(existingDatabaseBackupItem);
                    }

                    // The flag, the status object and its id are set together so that they stay
                    // consistent.
                    existingDatabaseBackupItem.IsBackupEnabled = nextStatus == Context.Data.Lookup.DatabaseBackupStatusCreated;
                    existingDatabaseBackupItem.StatusType = nextStatus;
                    existingDatabaseBackupItem.StatusTypeId = existingDatabaseBackupItem.StatusType.Id;
                    updatedDatabases.Add(existingDatabaseBackupItem);
                }
            }

            // Skips the save call when nothing changed, and the result stays true.
            if (updatedDatabases.Any())
            {
                result = await UpdateDatabaseBackupItemsAsync(updatedDatabases);
            }

            Logger.LogDebug("Updating database list. Task: {Id}-{TaskName}, Server: {ServerAddress}, Number of removed databases: {Count}", databaseBackupTask.Id, databaseBackupTask.Task.Name, databaseBackupTask.ServerAddress, removedDatabase.Count);

            // The new names are listed here even if some were rejected by the cloud earlier.
            if (newDatabaseNames.Any())
            {
                var notification = Context.ObjectFactory.CreateNotification(this, NotificationType.Success, NotificationTarget.DatabaseBackupUser, NotificationPriority.Info, "Database List Changed", $"Added Databases: {string.Join(",", newDatabaseNames.Select(db => db.DbName))}");
                Context.Runtime.Notifications.Add(notification);
            }

            // Removals get their own notification, so one update can add two notifications.
            if (removedDatabase.Any())
            {
                var notification = Context.ObjectFactory.CreateNotification(this, NotificationType.Success, NotificationTarget.DatabaseBackupUser, NotificationPriority.Info, "Database List Changed", $"Removed Databases: {string.Join(",", removedDatabase.Select(db => db.DbName))}");
                Context.Runtime.Notifications.Add(notification);
            }

            return result;
        }
    }
}
