/*
 * Reconciles the stored database backup items of one backup task with two lists: the databases the
 * connector reports on the server and the names the caller selected. Names not yet stored become
 * new items. These are registered with the cloud API in batches of at most 200 and then saved
 * locally with the cloud id each one got back. Existing items are switched between the created and
 * disabled status when their selection changes, and the changed items are written through
 * UpdateDatabaseBackupItemsAsync. Added and removed names are then posted as notifications for the
 * agent GUI.
 */
using System.Linq.Expressions;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Microsoft.Extensions.Logging;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;
public partial class TaskManager : TaskManagerBase
{
    /// <summary>
    /// Update database list of a <c>DatabaseBackupTask</c>.
    /// </summary>
    /// <returns>If updated, true, otherwise false.</returns>
    public override async Task<bool> UpdateDatabaseBackupItemListAsync(long databaseBackupTaskId, List<string> selectedDatabaseNames, ActivityCharacteristics updateSource)
    {
        // Throws a component exception when no task has this id, so nothing below runs without a
        // loaded task.
        var databaseBackupTask = await _databaseBackupTaskRepository
            .FirstOrDefaultAsync(dbt => dbt.Id == databaseBackupTaskId) ?? throw Context.MessageFactory.CreateComponentException(this, "DatabaseBackupTask not found.");
        // Items are loaded inside a scoped repository and copied into a list, so the list is still
        // usable after the scope ends.
        var existingDatabaseBackupItems = (await _databaseBackupItemRepositoryFactory.ScopeAsync(async repository
                => (await repository.QueryLazyAsync(x => x.DatabaseBackupTask.Id == databaseBackupTask.Id)).ToList())).ToList();

        Logger.LogDebug("Updating database list. Task: {Id}-{TaskName}, Server: {ServerAddress}, Number of existing databases: {Count}",
            databaseBackupTask.Id, databaseBackupTask.Task.Name,
            databaseBackupTask.ServerAddress, existingDatabaseBackupItems.Count);

        var existingDatabaseNames = existingDatabaseBackupItems.Select(databaseItem => databaseItem.DbName).ToList();
        var actualDatabaseNames = (await _databaseConnector.GetDatabaseListAsync(databaseBackupTask)).ToList();

        // Union merges the selected and server names and drops duplicates, and Except removes
        // names already stored. Example: selected {A}, actual {A, B}, existing {B} gives the new
        // names {A}.
        var newDatabaseBackupItems = selectedDatabaseNames
            .Union(actualDatabaseNames)
            .Except(existingDatabaseNames)
            .Select(databaseName =>
            {
                // A new name gets the created status when the caller selected it. It also gets it
                // when the update comes from Execute and the task has BackupNewDbs set. Any other
                // new name is stored as disabled.
                var status = selectedDatabaseNames.Contains(databaseName) || updateSource == ActivityCharacteristics.Execute && databaseBackupTask.BackupNewDbs && !existingDatabaseNames.Contains(databaseName) ?
                    Context.Data.Lookup.DatabaseBackupStatusCreated : Context.Data.Lookup.DatabaseBackupStatusDisabled;
                // Id 0 marks an item not yet saved, and IsBackupEnabled is true only when the
                // chosen status is created.
                return Context.ObjectFactory.CreateDatabaseBackupItem(0L, databaseBackupTask.Id, databaseBackupTask, null, databaseName, null,
                    status == Context.Data.Lookup.DatabaseBackupStatusCreated, null, status.Id, status, DateTime.Now, "");
            })
            .ToList();

        Logger.LogDebug("Updating database list. Task: {Id}-{TaskName}, Server: {ServerAddress}, Number of new databases: {Count}", 
            databaseBackupTask.Id, databaseBackupTask.Task.Name, 
            databaseBackupTask.ServerAddress, newDatabaseBackupItems.Count);

        if (newDatabaseBackupItems.Any())
        {
            Logger.LogDebug("Following Database Backup Items will be created cloud-side.. \n\t{NewDatabaseBackupItems}",
                string.Join("\n\t", newDatabaseBackupItems.Select(dbbi => "'" + dbbi.DbName + "'")));

            var newCloudSideDatabaseBackupItems = new List<DatabaseBackupItemInfo>();

            var total = newDatabaseBackupItems.Count;
            var counter = 0;
            // Splits the cloud calls into chunks. For 450 new items the loop takes 200, 200 and
            // then 50, and counter reaches 450 after three calls.
            while (counter < total)
            {
                var takeAmount = Math.Min(200, total - counter);
                var databaseNames = newDatabaseBackupItems.Skip(counter).Take(takeAmount).ToList();

                newCloudSideDatabaseBackupItems.AddRange(await _databaseBackupApiClient.CreateDatabaseBackupItemsAsync(databaseNames));

                counter += takeAmount;

                Logger.LogDebug("{Counter}/{Total} database backup items created.", counter, total);
            }

            Logger.LogDebug("Following Database Backup Items created cloud-side.. \n\t{NewCloudSideDatabaseBackupItems}",
                string.Join("\n\t", newCloudSideDatabaseBackupItems.Select(dbbi => $"{dbbi.Id}-'{dbbi.DatabaseName}'")));

            // When the cloud returns no records at all, the method returns false before it saves
            // new items, changes existing ones or adds notifications.
            if (!newCloudSideDatabaseBackupItems.Any())
                return false;

            // A name the cloud returned no record for is not stored; it comes up again as a
            // new name on the next update.
            newDatabaseBackupItems.RemoveAll(item => !newCloudSideDatabaseBackupItems.Any(cdbbi => cdbbi.DatabaseName.Equals(item.DbName.Trim())));

            foreach (var newDatabaseItem in newDatabaseBackupItems)
            {
                newDatabaseItem.DatabaseBackupTask = databaseBackupTask;
                // Each local item takes the cloud item whose name equals its trimmed name.
                newDatabaseItem.CloudId = newCloudSideDatabaseBackupItems.First(cdbbi => cdbbi.DatabaseName.Equals(newDatabaseItem.DbName.Trim())).Id;
                // Items are saved one at a time, each after its CloudId has been set.
                await _databaseBackupItemRepository.CreateAsync(newDatabaseItem);
            }
        }

        var removedDatabaseBackupItems = new List<DatabaseBackupItem>();
        var databaseItemsToUpdate = new List<DatabaseBackupItem>();
        var updated = true;
        foreach (var existingDatabaseBackupItem in existingDatabaseBackupItems)
        {
            // The target status is created only when the name is both selected and still reported
            // by the server. A selected name the server no longer lists becomes disabled.
            var newStatus = (selectedDatabaseNames.Intersect(actualDatabaseNames).Contains(existingDatabaseBackupItem.DbName)
                ? Context.Data.Lookup.DatabaseBackupStatusCreated
                : Context.Data.Lookup.DatabaseBackupStatusDisabled);
            // The current status counts as created when its id is in ActiveTaskStatusLookups and
            // as disabled otherwise. An item changes only when this effective state differs from
            // the target, so an item already in an active status stays as it is when it remains
            // selected.
            if ((Context.Data.Lookup.ActiveTaskStatusLookups.Any(lookup => lookup.Id == existingDatabaseBackupItem.StatusType.Id)
                    ? Context.Data.Lookup.DatabaseBackupStatusCreated
                    : Context.Data.Lookup.DatabaseBackupStatusDisabled).Id != newStatus.Id)
            {
                // Only a change to disabled counts as a removal in the notification below.
                if (newStatus == Context.Data.Lookup.DatabaseBackupStatusDisabled)
                    removedDatabaseBackupItems.Add(existingDatabaseBackupItem);

                existingDatabaseBackupItem.IsBackupEnabled = newStatus == Context.Data.Lookup.DatabaseBackupStatusCreated;
                existingDatabaseBackupItem.StatusType = newStatus;
                // Keeps StatusTypeId in step with the StatusType just assigned.
                existingDatabaseBackupItem.StatusTypeId = existingDatabaseBackupItem.StatusType.Id;

                databaseItemsToUpdate.Add(existingDatabaseBackupItem);
            }
        }

        // updated stays true when no item changed; otherwise it takes the result of the update
        // call.
        if (databaseItemsToUpdate.Any())
            updated = await UpdateDatabaseBackupItemsAsync(databaseItemsToUpdate);

        Logger.LogDebug("Updating database list. Task: {Id}-{TaskName}, Server: {ServerAddress}, Number of removed databases: {Count}", 
            databaseBackupTask.Id, databaseBackupTask.Task.Name, 
            databaseBackupTask.ServerAddress, removedDatabaseBackupItems.Count);

        // This list was trimmed by RemoveAll, so names the cloud gave no record for are not
        // announced as added.
        if(newDatabaseBackupItems.Any())
        {
            Context.Runtime.Notifications.Add(Context.ObjectFactory.CreateNotification(this,
                Interoperability.Domains.Common.Notification.NotificationType.Information,
                Interoperability.Domains.Common.Notification.NotificationTarget.AgentGui,
                Interoperability.Domains.Common.Notification.NotificationPriority.Medium,
                "Database List Changed",
                "Added Databases: " + string.Join(",", newDatabaseBackupItems.Select(db => db.DbName))));
        }

        if (removedDatabaseBackupItems.Any())
        {
            Context.Runtime.Notifications.Add(Context.ObjectFactory.CreateNotification(this,
                Interoperability.Domains.Common.Notification.NotificationType.Information, 
                Interoperability.Domains.Common.Notification.NotificationTarget.AgentGui, 
                Interoperability.Domains.Common.Notification.NotificationPriority.Medium, 
                "Database List Changed", 
                "Removed Databases: " + string.Join(",", removedDatabaseBackupItems.Select(db => db.DbName))));
        }

        // Returns true even when nothing was added or changed. False comes only from an empty
        // cloud response or from the result of the update call.
        return updated;
    }
}
