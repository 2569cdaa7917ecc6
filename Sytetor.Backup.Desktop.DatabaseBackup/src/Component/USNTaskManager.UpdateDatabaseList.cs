/*
 * Reconciles the stored backup items of one database backup task with a chosen list of database
 * names and with the databases the local SQL Server reports. Selected names that have no stored
 * item are first registered through the cloud API and then saved locally with the returned cloud
 * id. Next, each stored item is switched between the Created and Disabled statuses, so that it is
 * enabled only while it is both selected and present on the server. Changed items go to
 * UpdateDatabaseBackupItemsAsync, and added or disabled names are reported as low-priority
 * notifications.
 */
using Autofac;
using Autofac.Core;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Notification;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using USNBackup;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class USNTaskManager : TaskManagerBase
    {
        /// <summary>
        /// Throws if no task has the given id. Returns false if the cloud creates none of the new
        /// items; in that case nothing is saved and no existing item is changed. Otherwise it
        /// returns the result of UpdateDatabaseBackupItemsAsync, or true when no existing item
        /// changed state.
        /// </summary>
        public override async Task<bool> UpdateDatabaseBackupItemListAsync(long databaseBackupTaskId, List<string> selectedDatabaseNames, ActivityCharacteristics updateSource)
        {
            var databaseBackupTaskRepository = _lifetimeScope.Resolve<IDataEntityRepository<DatabaseBackupTask, long>>();
            // Existing items are read through this factory with ScopeAsync, while new items are
            // written through the repository that is resolved separately below.
            var databaseBackupItemFactory = _lifetimeScope.Resolve<Func<IDataEntityRepository<DatabaseBackupItem, long>>>();
            var databaseConnector = _lifetimeScope.Resolve<MsSqlUSNManager>();
            var databaesBackupApiClient = _lifetimeScope.Resolve<IDatabaseBackupApiClient>();
            var databaseBackupTaskItemRepository = _lifetimeScope.Resolve<IDataEntityRepository<DatabaseBackupItem, long>>();

            var databaseBackupTask = await databaseBackupTaskRepository.FirstOrDefaultAsync(dbt => dbt.Id == databaseBackupTaskId);

            if (databaseBackupTask == null)
            {
                throw Context.MessageFactory.CreateComponentException(this, $"DatabaseBackupTask not found.");
            }

            // ToList takes a snapshot, so the logged count, the name list and the later status
            // loop all work on the same set of items.
            var existingDatabaseBackupItems = await databaseBackupItemFactory.ScopeAsync(async repository => (await repository.QueryLazyAsync(x => x.DatabaseBackupTask.Id == databaseBackupTask.Id)).ToList());

            Logger.LogDebug("Updating database list. Task: {Id}-{TaskName}, Server: {ServerAddress}, Number of existing databases: {Count}", databaseBackupTask.Id, databaseBackupTask.Task.Name, databaseBackupTask.ServerAddress, existingDatabaseBackupItems.Count);

            var existingDatabaseNames = existingDatabaseBackupItems.Select(databaseItem => databaseItem.DbName).ToList();
            var databases = databaseConnector.GetAllDatabasesInSystem().ToList();
            // Builds names in the instance, separator, database form that stored DbName values
            // use, so they can be compared with the selection. For example, instance SQL1 and
            // database Sales give SQL1, then the separator, then Sales.
            var actualDatabaseNames = databases.Select(item => $"{item.InstanceName}{Utility.ServerDatabaseSeparator}{item.DatabaseName}").ToList();

            // New databases
            var newDatabaseBackupItems = selectedDatabaseNames
                .Except(existingDatabaseNames)
                .Select(databaseName =>
                {
                    // Except compares names ordinally and also drops duplicates in the selection,
                    // so each name yields at most one item. The item starts as Created when its
                    // name is selected, or on an Execute update of a task with BackupNewDbs for a
                    // name not yet stored; otherwise it starts as Disabled. IsBackupEnabled
                    // follows that choice.
                    var initialStatus = selectedDatabaseNames.Contains(databaseName) || (updateSource == ActivityCharacteristics.Execute && databaseBackupTask.BackupNewDbs && !existingDatabaseNames.Contains(databaseName)) ? Context.Data.Lookup.DatabaseBackupStatusCreated : Context.Data.Lookup.DatabaseBackupStatusDisabled;
                    return Context.ObjectFactory.CreateDatabaseBackupItem(
                        0,
                        databaseBackupTask.Id,
                        databaseBackupTask,
                        null,
                        databaseName,
                        null,
                        initialStatus == Context.Data.Lookup.DatabaseBackupStatusCreated,
                        null,
                        initialStatus.Id,
                        initialStatus,
                        DateTime.Now,
                        GetOriginalPath(databases, databaseName));
                }).ToList();

            Logger.LogDebug("Updating database list. Task: {Id}-{Name}, Server: {ServerAddress}, Number of new databases: {Count}", databaseBackupTask.Id, databaseBackupTask.Task.Name, databaseBackupTask.ServerAddress, newDatabaseBackupItems.Count);

            if (newDatabaseBackupItems.Any())
            {
                Logger.LogDebug("Following Database Backup Items will be created cloud-side.. \n\t{NewDatabaseBackupItems}", string.Join("\n\t", newDatabaseBackupItems.Select(dbbi => '\'' + dbbi.DbName + '\'')));

                // New items are sent to the cloud before anything is saved locally, so every item
                // saved in the loop below carries a cloud id.
                var newCloudSideDatabaseBackupItems = (await databaesBackupApiClient.CreateDatabaseBackupItemsAsync(newDatabaseBackupItems)).ToList();

                Logger.LogDebug("Following Database Backup Items created cloud-side.. \n\t{NewCloudSideDatabaseBackupItems}", string.Join("\n\t", newCloudSideDatabaseBackupItems.Select(dbbi => $"{dbbi.Id}-'{dbbi.DatabaseName}'")));

                // An empty reply stops the whole update: the status pass and the notifications
                // below are skipped, and the method returns false.
                if (!newCloudSideDatabaseBackupItems.Any())
                {
                    return false;
                }

                // A name the cloud returned no record for is not stored; it comes up again as a
                // new name on the next update.
                newDatabaseBackupItems.RemoveAll(item => !newCloudSideDatabaseBackupItems.Any(cdbbi => cdbbi.DatabaseName.Equals(item.DbName.Trim())));

                foreach (var newDatabaseItem in newDatabaseBackupItems)
                {
                    newDatabaseItem.DatabaseBackupTask = databaseBackupTask;
                    // Matches the trimmed local name exactly against the cloud name.
                    newDatabaseItem.CloudId = newCloudSideDatabaseBackupItems.First(cdbbi => cdbbi.DatabaseName.Equals(newDatabaseItem.DbName.Trim())).Id;
                    // Each item is saved only after its cloud id is set. The RemoveAll above
                    // ensures that First always finds a match here.
                    await databaseBackupTaskItemRepository.CreateAsync(newDatabaseItem);
                }
            }

            // Removed databases
            var removedDatabaseBackupItems = new List<DatabaseBackupItem>();
            var updatedDatabaseBackupItems = new List<DatabaseBackupItem>();
            // Stays true when no existing item changes state.
            var success = true;

            foreach (var existingDatabaseBackupItem in existingDatabaseBackupItems)
            {
                // The target is Created only when the name is both selected and present on the
                // server. A selected database that has vanished from the server is therefore
                // disabled.
                var op = selectedDatabaseNames.Intersect(actualDatabaseNames).Contains(existingDatabaseBackupItem.DbName) ? Context.Data.Lookup.DatabaseBackupStatusCreated : Context.Data.Lookup.DatabaseBackupStatusDisabled;
                // The current status is folded into the same two values, with any active task
                // status counting as Created. The item is changed only when that folded value
                // differs from the target. For example, an item in an active status that is no
                // longer selected maps to Created against a Disabled target, so it is disabled and
                // reported as removed. A disabled item that is selected and present again is
                // re-enabled but is not reported.
                if ((Context.Data.Lookup.ActiveTaskStatusLookups.Any(lookup => lookup.Id == existingDatabaseBackupItem.StatusType.Id)
                    ? Context.Data.Lookup.DatabaseBackupStatusCreated : Context.Data.Lookup.DatabaseBackupStatusDisabled).Id != op.Id)
                {
                    if (op == Context.Data.Lookup.DatabaseBackupStatusDisabled)
                    {
                        removedDatabaseBackupItems.Add(existingDatabaseBackupItem);
                    }

                    existingDatabaseBackupItem.IsBackupEnabled = op == Context.Data.Lookup.DatabaseBackupStatusCreated;
                    existingDatabaseBackupItem.StatusType = op;
                    // Keeps the id field in step with the new status object.
                    existingDatabaseBackupItem.StatusTypeId = existingDatabaseBackupItem.StatusType.Id;
                    updatedDatabaseBackupItems.Add(existingDatabaseBackupItem);
                }
            }

            if (updatedDatabaseBackupItems.Any())
            {
                // Changed items are sent in one batch, and its result becomes the method's return
                // value.
                success = await UpdateDatabaseBackupItemsAsync(updatedDatabaseBackupItems);
            }

            Logger.LogDebug("Updating database list. Task: {Id}-{Name}, Server: {ServerAddress}, Number of removed databases: {Count}", databaseBackupTask.Id, databaseBackupTask.Task.Name, databaseBackupTask.ServerAddress, removedDatabaseBackupItems.Count);

            // Lists only names the cloud accepted, because unmatched items were dropped from this
            // list earlier. The notification is queued whatever the update result was.
            if (newDatabaseBackupItems.Any())
            {
                var notification = Context.ObjectFactory.CreateNotification(this,
                    NotificationType.Information,
                    NotificationTarget.Both,
                    NotificationPriority.Low,
                    "Database List Changed",
                    $"Added Databases: {string.Join(",", newDatabaseBackupItems.Select(db => db.DbName))}");

                Context.Runtime.Notifications.Add(notification);
            }

            // Removed names are only those switched to Disabled during this call, not items that
            // were already disabled before it.
            if (removedDatabaseBackupItems.Any())
            {
                var notification = Context.ObjectFactory.CreateNotification(this,
                    NotificationType.Information,
                    NotificationTarget.Both,
                    NotificationPriority.Low,
                    "Database List Changed",
                    $"Removed Databases: {string.Join(",", removedDatabaseBackupItems.Select(db => db.DbName))}");

                Context.Runtime.Notifications.Add(notification);
            }

            return success;
        }
    }
}
