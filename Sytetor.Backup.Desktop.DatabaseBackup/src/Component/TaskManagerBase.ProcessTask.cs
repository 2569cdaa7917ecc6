/*
 * Reconciles the stored backup items of one database backup task with the databases the server
 * reports and the names the caller selected. It loads the task and its non-disabled items, then
 * creates new items cloud-side in batches and stores locally only those the cloud returned a
 * record for. Next it flips existing items between the Created and Disabled statuses to match the
 * current selection and saves any changes. Finally it posts system notifications listing added and
 * removed databases. The boolean result reports whether the status update succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Notification;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using IDatabaseBackupTaskRepository = Sytetor.Backup.Desktop.Interoperability.Base.Repository.IDataEntityRepository<Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.DatabaseBackupTask, long>;
using IDatabaseBackupItemRepository = Sytetor.Backup.Desktop.Interoperability.Base.Repository.IDataEntityRepository<Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.DatabaseBackupItem, long>;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public abstract partial class TaskManagerBase : EntityComponentBase<IDatabaseBackupContext>
    {
        /// <summary>
        /// Returns false early when the cloud creates none of the new candidates; in that case
        /// existing items are not reconciled and no notifications are posted. Otherwise it returns
        /// the result of UpdateDatabaseBackupItemsAsync, or true when no existing item changed
        /// status.
        /// </summary>
        private async Task<bool> _processTaskAsync(long databaseBackupTaskId, IEnumerable<string> selectedDatabaseNames, bool updateSource)
        {
            var databaseBackupTaskRepository = _lifetimeScope.Resolve<IDatabaseBackupTaskRepository>();
            var databaseBackupItemRepositoryFactory = _lifetimeScope.Resolve<Func<IDatabaseBackupItemRepository>>();
            var databaseConnector = _lifetimeScope.Resolve<IDatabaseConnector>();
            var databaseBackupApiClient = _lifetimeScope.Resolve<IDatabaseBackupApiClient>();
            var backupItemRepository = _lifetimeScope.Resolve<IDatabaseBackupItemRepository>();

            var databaseBackupTask = await databaseBackupTaskRepository
                .FirstOrDefaultAsync(dbt => dbt.Id == databaseBackupTaskId);
            
            // A missing task is an error rather than an empty result, so callers never reconcile
            // against a null task.
            if (databaseBackupTask == null)
                throw this.Context.MessageFactory.CreateComponentException(this, "DatabaseBackupTask not found.", null);
            
            // Only items of this task whose Disabled lookup id is the default value count as
            // existing. Their names decide which candidates are new, and each of them is checked
            // again in the status loop below.
            var existingDatabaseItems = (await databaseBackupItemRepositoryFactory.ScopeAsync(async databaseBackupItemRepository =>
                await databaseBackupItemRepository.FindAsync(databaseBackupItem => databaseBackupItem.Disabled.Id == default
                    && databaseBackupItem.DatabaseBackupTask.Id == databaseBackupTaskId))).ToList();
            
            Logger.LogDebug(
                "Updating database list. Task: {Id}-{Name}, Server: {ServerAddress}, Number of existing databases: {Count}",
                databaseBackupTask.Id, databaseBackupTask.Task.Name, databaseBackupTask.ServerAddress, existingDatabaseItems.Count
            );
            var existingDatabaseNames = existingDatabaseItems
                .Select(databaseItem => databaseItem.DbName)
                .ToList();
            
            // The live list from the server. It feeds both candidate creation here and the
            // selected-and-present test in the status loop.
            var newDatabaseNames = (await databaseConnector.GetDatabaseListAsync(databaseBackupTask)).ToList();

            // Union removes duplicate names, and Except drops names already stored. For example,
            // selected {A,B}, server {B,C} and existing {A} give candidates {B,C}. A selected name
            // the server no longer reports still becomes a candidate.
            var newDatabasebackupItemCandidates = selectedDatabaseNames.Union(newDatabaseNames).Except(existingDatabaseNames)
                .Select(_createDatabaseBackupItem)
                .ToList();
            
            Logger.LogDebug(
                "Updating database list. Task: {Id}-{Name}, Server: {ServerAddress}, Number of new databases: {Count}",
                databaseBackupTask.Id, databaseBackupTask.Task.Name, databaseBackupTask.ServerAddress, newDatabasebackupItemCandidates.Count
            );
            if (newDatabasebackupItemCandidates.Any())
            {
                Logger.LogDebug("Following Database Backup Items will be created cloud-side.. \n\t{NewDatabaseBackupItems}",
                    string.Join("\n\t", newDatabasebackupItemCandidates.Select(dbbi => $"'{dbbi.DbName}'")));
            
                // The cloud creation call is sent at most 200 candidates at a time.
                const int batchSize = 200;

                var cloudSideDatabaseBackupItems = new List<DatabaseBackupItemInfo>();
                var totalItems = newDatabasebackupItemCandidates.Count;

                // With 450 candidates, skip takes the values 0, 200 and 400, the batches hold 200,
                // 200 and 50 items, and the progress log reads 200/450, 400/450 and 450/450.
                for (var skip = 0; skip < totalItems; skip += batchSize)
                {
                    var remainingItems = Math.Min(batchSize, totalItems - skip);
                    var browseItemsBatch = newDatabasebackupItemCandidates
                        .Skip(skip)
                        .Take(remainingItems)
                        .ToList();
                    var newCloudSideDatabaseBackupItems = await databaseBackupApiClient.CreateDatabaseBackupItemsAsync(browseItemsBatch);
                    cloudSideDatabaseBackupItems.AddRange(newCloudSideDatabaseBackupItems);
                    Logger.LogDebug("{Counter}/{Total} database backup items created.", skip + remainingItems, totalItems);
                }
                
                Logger.LogDebug("Following Database Backup Items created cloud-side.. \n\t{NewCloudSideDatabaseBackupItems}", string.Join("\n\t", cloudSideDatabaseBackupItems.Select(dbbi => $"{dbbi.Id}-'{dbbi.DatabaseName}'")));
            
                // If the cloud returned nothing, no local items are created and the method stops
                // before touching existing items.
                if (!cloudSideDatabaseBackupItems.Any())
                    return false;

                // A candidate the cloud returned no record for is not stored; it comes up again as
                // a candidate on the next update.
                newDatabasebackupItemCandidates.RemoveAll(candidate => !cloudSideDatabaseBackupItems.Any(cdbbi => cdbbi.DatabaseName.Equals(candidate.DbName.Trim())));

                foreach (var newDatabaseItem in newDatabasebackupItemCandidates)
                {
                    // Each surviving candidate is linked to the loaded task and given the id of
                    // its cloud record before it is stored locally, so the local row and the cloud
                    // record share an identity.
                    newDatabaseItem.DatabaseBackupTask = databaseBackupTask;
                    // Candidates are matched to cloud records by trimmed name, and the first match
                    // wins.
                    newDatabaseItem.CloudId = cloudSideDatabaseBackupItems.First(cdbbi => cdbbi.DatabaseName.Equals(newDatabaseItem.DbName.Trim())).Id;
                    // Items are created one at a time through the directly resolved repository,
                    // not through the factory scope used for the query.
                    await backupItemRepository.CreateAsync(newDatabaseItem);
                }
            }

            // Holds existing items that moved to Disabled in this run. It is used only for the
            // count log and the removal notification.
            var removedDatabaseItems = new List<DatabaseBackupItem>();
            var updatedDatabaseItems = new List<DatabaseBackupItem>();
            
            // Stays true when no existing item needs a status change, so a run that only adds
            // items still reports success.
            var updateDatabaseBackupItems = true;
            foreach (var existingDatabaseBackupItem in existingDatabaseItems)
            {
                // The target status is Created only when the stored name is both selected and
                // still reported by the server. Otherwise it is Disabled. For example, with
                // selected {A,B} and server {B,C}, only B stays Created.
                var databaseBackupItemStatus = selectedDatabaseNames.Intersect(newDatabaseNames).Contains(existingDatabaseBackupItem.DbName)
                    ? Context.Data.Lookup.DatabaseBackupStatusCreated
                    : Context.Data.Lookup.DatabaseBackupStatusDisabled;

                // The current status is reduced to the same two values, where any status found in
                // ActiveTaskStatusLookups counts as Created. The two values can then be compared
                // directly.
                var currentDatabaseBackupItemStatus = Context.Data.Lookup.ActiveTaskStatusLookups.Any(lookup => lookup.Id == existingDatabaseBackupItem.StatusType.Id)
                    ? Context.Data.Lookup.DatabaseBackupStatusCreated
                    : Context.Data.Lookup.DatabaseBackupStatusDisabled;

                // Items already in the target state are left out of the update list, so unchanged
                // rows are not written.
                if (currentDatabaseBackupItemStatus.Id != databaseBackupItemStatus.Id)
                {
                    if (databaseBackupItemStatus == Context.Data.Lookup.DatabaseBackupStatusDisabled)
                    {
                        removedDatabaseItems.Add(existingDatabaseBackupItem);
                    }

                    // IsBackupEnabled, StatusType and StatusTypeId are set together so the flag,
                    // the lookup object and its foreign key id agree before the batch update.
                    existingDatabaseBackupItem.IsBackupEnabled = databaseBackupItemStatus == Context.Data.Lookup.DatabaseBackupStatusCreated;
                    existingDatabaseBackupItem.StatusType = databaseBackupItemStatus;
                    existingDatabaseBackupItem.StatusTypeId = existingDatabaseBackupItem.StatusType.Id;
                    updatedDatabaseItems.Add(existingDatabaseBackupItem);
                }
            }
            
            // Every changed item is saved in one call, and its result becomes the method's return
            // value.
            if (updatedDatabaseItems.Any())
            {
                updateDatabaseBackupItems = await UpdateDatabaseBackupItemsAsync(updatedDatabaseItems);
            }
            
            Logger.LogDebug(
                "Updating database list. Task: {Id}-{Name}, Server: {ServerAddress}, Number of removed databases: {Count}",
                databaseBackupTask.Id, databaseBackupTask.Task.Name, databaseBackupTask.ServerAddress, removedDatabaseItems.Count
            );

            // The candidate list has already been trimmed to items the cloud confirmed, so this
            // notification names only databases that were actually stored.
            if (newDatabasebackupItemCandidates.Any())
            {
                var notification = Context.ObjectFactory.CreateNotification(this,
                    NotificationType.Success,
                    NotificationTarget.System,
                    NotificationPriority.High,
                    "Database List Changed",
                    $"Added Databases: {string.Join(",", newDatabasebackupItemCandidates.Select(db => db.DbName))}");
                Context.Runtime.Notifications.Add(notification);   
            }
            // Lists databases whose status moved from Created to Disabled in this run. Items that
            // were already disabled are not repeated.
            if (removedDatabaseItems.Any())
            {
                var notification = Context.ObjectFactory.CreateNotification(this,
                    NotificationType.Success,
                    NotificationTarget.System,
                    NotificationPriority.High,
                    "Database List Changed",
                    $"Removed Databases: {string.Join(",", removedDatabaseItems.Select(db => db.DbName))}");
                Context.Runtime.Notifications.Add(notification);         
            }
            
            // Reaching this point means the cloud accepted at least one new candidate or there
            // were none to send.
            return updateDatabaseBackupItems;
        }
    }
}
