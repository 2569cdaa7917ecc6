/*
 * Reconciles the stored backup items of one backup task with the database names the user selected
 * and the names the server reports. Names not yet stored are registered with the cloud API in
 * batches, paired back by name to get a cloud id, and saved locally. Stored items whose enabled
 * state no longer matches the selection are switched and passed to UpdateDatabaseBackupItemsAsync.
 * Added and disabled names are then reported through runtime notifications.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Notification;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Authentication;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Component;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Autofac;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public abstract partial class TaskManagerBase : Interoperability.Domains.DataAccess.Component.EntityComponentBase<IDatabaseBackupContext>
    {
        /// <summary>
        /// Throws a component exception when the task id is unknown. Returns false, before any item
        /// is stored or changed, when there are new names but the cloud returns no records for
        /// them. Otherwise it returns the result of UpdateDatabaseBackupItemsAsync, or true when no
        /// stored item changed state.
        /// </summary>
        public virtual async Task<bool> UpdateDatabaseBackupItemListAsync(long databaseBackupTaskId, List<string> selectedDatabaseNames, Interoperability.Base.Audit.ActivityCharacteristics updateSource)
        {
            var databaseBackupTaskRepository =
                _lifetimeScope.Resolve<Interoperability.Base.Repository.IDataEntityRepository<Interoperability.Domains.DataAccess.Model.DatabaseBackupTask, long>>();

            var databaseBackupItemFactory =
                _lifetimeScope.Resolve<Func<Interoperability.Base.Repository.IDataEntityRepository<Interoperability.Domains.DataAccess.Model.DatabaseBackupItem, long>>>();

            var databaseConnector = _lifetimeScope.Resolve<IDatabaseConnector>();

            var databaesBackupApiClient = _lifetimeScope.Resolve<IDatabaseBackupApiClient>();

            // This repository is used for the inserts below, while the read of existing items goes
            // through the factory's scope.
            var databaseBackupTaskItemRepository = _lifetimeScope.Resolve<Interoperability.Base.Repository.IDataEntityRepository<Interoperability.Domains.DataAccess.Model.DatabaseBackupItem, long>>();

            var databaseBackupTask = await databaseBackupTaskRepository.FirstOrDefaultAsync(dbt => dbt.Id == databaseBackupTaskId);

            if (databaseBackupTask == null)
            {
                throw Context.MessageFactory.CreateComponentException(this, $"DatabaseBackupTask not found.");
            }

            // The query is turned into a list inside the lambda, so the items are loaded before
            // ScopeAsync returns.
            var existingDatabaseBackupItems = (await databaseBackupItemFactory.ScopeAsync(async repository =>
            {
                return (await repository.QueryLazyAsync(x => x.DatabaseBackupTask.Id == databaseBackupTask.Id)).ToList();
            })).ToList();

            Logger.LogDebug("Updating database list. Task: {Id}-{Name}, Server: {ServerAddress}, Number of existing databases: {Count}", databaseBackupTask.Id, databaseBackupTask.Task.Name, databaseBackupTask.ServerAddress, existingDatabaseBackupItems.Count);

            var existingDatabaseNames = existingDatabaseBackupItems.Select(databaseItem => databaseItem.DbName).ToList(); // Database list from db.

            var actualDatabaseNames = (await databaseConnector.GetDatabaseListAsync(databaseBackupTask)).ToList(); // Serverda var olan database listesi.

            // These set operations compare strings case-sensitively, so names differing only in
            // case count as different databases. Example: selected {A}, server {A, B}, stored {B}
            // yields the new names {A}.
            var newDatabaseBackupItems = selectedDatabaseNames.Union(actualDatabaseNames).Except(existingDatabaseNames) // Selecteddeki databaselerin uniondan existing databasesleri çıkar.
                .Select(databaseName =>
                {
                    // && binds tighter than ||, so a name is Created when it was selected, or when
                    // this is an Update run and the task backs up new databases. The !Contains
                    // check always holds here because Except already removed stored names.
                    // Example: a server-only name C on an Update run with BackupNewDbs set becomes
                    // Created; otherwise it is Disabled.
                    var ct = selectedDatabaseNames.Contains(databaseName) ||
                        updateSource == Interoperability.Base.Audit.ActivityCharacteristics.Update &&
                        databaseBackupTask.BackupNewDbs && !existingDatabaseNames.Contains(databaseName)
                        ? Context.Data.Lookup.DatabaseBackupStatusCreated
                        : Context.Data.Lookup.DatabaseBackupStatusDisabled;

                    // Id 0 marks an item not yet stored, and the enabled flag mirrors the chosen
                    // status.
                    return Context.ObjectFactory.CreateDatabaseBackupItem(0L, databaseBackupTask.Id, databaseBackupTask, null, databaseName, default(DateTime?), ct == Context.Data.Lookup.DatabaseBackupStatusCreated, null, ct.Id, ct, DateTime.Now, "");
                })
                .ToList();

            Logger.LogDebug("Updating database list. Task: {Id}-{Name}, Server: {ServerAddress}, Number of new databases: {Count}", databaseBackupTask.Id, databaseBackupTask.Task.Name, databaseBackupTask.ServerAddress, newDatabaseBackupItems.Count);

            if (newDatabaseBackupItems.Any())
            {
                Logger.LogDebug("Following Database Backup Items will be created cloud-side.. \n\t{NewDatabaseBackupItems}", string.Join("\n\t", newDatabaseBackupItems.Select(dbbi => $"'{dbbi.DbName}'")));

                var newCloudSideDatabaseBackupItems = new List<DatabaseBackupItemInfo>();

                var total = newDatabaseBackupItems.Count();
                var counter = 0;

                while (counter < total)
                {
                    // Batches hold at most 200 items. Example: 450 new items are sent as 200, 200
                    // and 50, with counter going 200, 400, 450.
                    var takeAmount = Math.Min(200, total - counter);

                    var newDatabaseBackupItemsChunk = newDatabaseBackupItems.Skip(counter).Take(takeAmount).ToList();

                    // Results are appended in call order. An exception from the client leaves the
                    // loop before anything has been stored locally.
                    newCloudSideDatabaseBackupItems.AddRange(await databaesBackupApiClient.CreateDatabaseBackupItemsAsync(newDatabaseBackupItemsChunk));

                    counter += takeAmount;

                    Logger.LogDebug("{Counter}/{Total} database backup items created.", counter, total);
                }

                Logger.LogDebug("Following Database Backup Items created cloud-side.. \n\t{NewCloudSideDatabaseBackupItems}", string.Join("\n\t", newCloudSideDatabaseBackupItems.Select(dbbi => $"{dbbi.Id}-'{dbbi.DatabaseName}'")));

                // With nothing accepted by the cloud, the method stops here, and the status
                // changes of existing items below are not applied either.
                if (!newCloudSideDatabaseBackupItems.Any())
                {
                    return false;
                }

                // A name the cloud returned no record for is not stored; it comes up again as a
                // new name on the next update.
                newDatabaseBackupItems.RemoveAll(item => !newCloudSideDatabaseBackupItems.Any(cdbbi => cdbbi.DatabaseName.Equals(item.DbName.Trim())));

                // After RemoveAll, every remaining item has a matching cloud record, so the First
                // call below always finds one.
                foreach (var newDatabaseItem in newDatabaseBackupItems)
                {
                    newDatabaseItem.DatabaseBackupTask = databaseBackupTask;
                    // Cloud and local items are paired by trimmed database name.
                    newDatabaseItem.CloudId = newCloudSideDatabaseBackupItems.First(cdbbi => cdbbi.DatabaseName.Equals(newDatabaseItem.DbName.Trim())).Id;

                    await databaseBackupTaskItemRepository.CreateAsync(newDatabaseItem);
                }
            }

            var removedDatabaseBackupItems = new List<DatabaseBackupItem>();
            var updatedDatabaseBackupItems = new List<DatabaseBackupItem>();

            // Stays true when no existing item changes state, since the batch update is then
            // skipped.
            var updatedDatabaseBackupItemList = true;

            foreach (var existingDatabaseBackupItem in existingDatabaseBackupItems)
            {
                // An item is wanted only if it is both selected and still on the server. A stored
                // database that vanished from the server is therefore disabled even while it
                // remains selected.
                var newStatus = selectedDatabaseNames.Intersect(actualDatabaseNames).Contains(existingDatabaseBackupItem.DbName)
                    ? Context.Data.Lookup.DatabaseBackupStatusCreated
                    : Context.Data.Lookup.DatabaseBackupStatusDisabled;

                // The stored status is collapsed to Created or Disabled: any status listed in
                // ActiveTaskStatusLookups counts as Created. Only items whose collapsed status
                // differs from the wanted one are touched.
                var currentStatus = Context.Data.Lookup.ActiveTaskStatusLookups.Any(lookup => lookup.Id == existingDatabaseBackupItem.StatusType.Id)
                    ? Context.Data.Lookup.DatabaseBackupStatusCreated
                    : Context.Data.Lookup.DatabaseBackupStatusDisabled;

                if (currentStatus.Id != newStatus.Id)
                {
                    // Only switches to Disabled are reported as removed; items switched back to
                    // Created are updated but not announced.
                    if (newStatus == Context.Data.Lookup.DatabaseBackupStatusDisabled)
                    {
                        removedDatabaseBackupItems.Add(existingDatabaseBackupItem);
                    }

                    existingDatabaseBackupItem.IsBackupEnabled = newStatus == Context.Data.Lookup.DatabaseBackupStatusCreated;
                    existingDatabaseBackupItem.StatusType = newStatus;
                    // The id is copied from the newly set lookup so the navigation property and
                    // the foreign key agree.
                    existingDatabaseBackupItem.StatusTypeId = existingDatabaseBackupItem.StatusType.Id;

                    updatedDatabaseBackupItems.Add(existingDatabaseBackupItem);
                }
            }

            if (updatedDatabaseBackupItems.Any())
            {
                // The items were already changed in memory above, so this call's result becomes
                // the method's return value.
                updatedDatabaseBackupItemList = await UpdateDatabaseBackupItemsAsync(updatedDatabaseBackupItems);
            }

            Logger.LogDebug("Updating database list. Task: {Id}-{Name}, Server: {ServerAddress}, Number of removed databases: {Count}", databaseBackupTask.Id, databaseBackupTask.Task.Name, databaseBackupTask.ServerAddress, removedDatabaseBackupItems.Count);

            // By now newDatabaseBackupItems holds only names the cloud accepted. This includes
            // names stored as Disabled, so the message lists every added name, not just those
            // being backed up.
            if (newDatabaseBackupItems.Any())
            {
                Context
                    .Runtime
                    .Notifications
                    .Add(Context
                        .ObjectFactory
                        .CreateNotification(this, NotificationType.Information, NotificationTarget.Both, NotificationPriority.High, "Database List Changed", $"Added Databases: {string.Join(",", newDatabaseBackupItems.Select(db => db.DbName))}")
                    );
            }

            if (removedDatabaseBackupItems.Any())
            {
                Context
                    .Runtime
                    .Notifications
                    .Add(Context
                        .ObjectFactory
                        .CreateNotification(this, NotificationType.Information, NotificationTarget.Both, NotificationPriority.High, "Database List Changed", $"Removed Databases: {string.Join(",", removedDatabaseBackupItems.Select(db => db.DbName))}")
                    );
            }

            // Reaching here means either no new names were found or the cloud accepted at least
            // one.
            return updatedDatabaseBackupItemList;
        }
    }
}
