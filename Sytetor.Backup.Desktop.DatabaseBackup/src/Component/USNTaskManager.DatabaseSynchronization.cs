/*
 * Reconciles the database backup items stored for one backup task with the caller's selected
 * database names and the databases the server currently reports. Selected names not yet stored are
 * first registered through the cloud API, which supplies their cloud ids, and are then saved
 * locally. Stored items are switched between the created and disabled statuses depending on
 * whether they are still both selected and present on the server. Those status changes are sent in
 * one batch through UpdateDatabaseBackupItemsAsync, and client notifications list the added and
 * removed names.
 */
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Notification;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using static Sytetor.Backup.Desktop.DatabaseBackup.Component.Common.HistoryLogExtensions;
using CloudTask = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.ClientTaskManagement.TaskInfo;
using static Sytetor.Backup.Desktop.DatabaseBackup.Component.Common.CoreHandler;
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class USNTaskManager : TaskManagerBase
    {
        /// <summary>
        /// Returns false when the cloud creates none of the new items. Otherwise it returns the
        /// result of the batch status update, or true when no item changed status.
        /// </summary>
        public async Task<bool> SynchronizeDatabasesAsync(long databaseBackupTaskId, List<string> selectedDatabaseNames, UpdateSource updateSource)
        {
            var databaseBackupTaskRepository = _lifetimeScope
                .Resolve<IDataEntityRepository<DatabaseBackupTask, long>>();

            // Existing items are read through a repository obtained from this factory inside
            // ScopeAsync, while new items are inserted through the repository resolved directly
            // below.
            var databaseBackupItemRepositoryFactory = _lifetimeScope
                .Resolve<Func<IDataEntityRepository<DatabaseBackupItem, long>>>();

            var databaseManager = _lifetimeScope.Resolve<MsSqlUSNManager>();

            var databaseBackupApiClient = _lifetimeScope.Resolve<IDatabaseBackupApiClient>();

            var databaseBackupItemRepository = _lifetimeScope
                .Resolve<IDataEntityRepository<DatabaseBackupItem, long>>();

            var databaseBackupTask = await databaseBackupTaskRepository
                .FirstOrDefaultAsync(dbt => dbt.Id == databaseBackupTaskId);

            // A missing task is raised as a component exception before any repository writes or
            // API calls.
            if (databaseBackupTask == null)
            {
                throw Context
                   .MessageFactory
                   .CreateComponentException(this, "DatabaseBackupTask not found.");
            }

            var existingDatabases = await databaseBackupItemRepositoryFactory
                .ScopeAsync(repository => repository.FindAsync(query => query.DatabaseBackupTaskId == databaseBackupTask.Id));

            var existingDatabasesList = existingDatabases.ToList();

            Logger.LogDebug("Updating database list. Task: {Id}-{TaskName}, Server: {ServerAddress}, Number of existing databases: {Count}", databaseBackupTask.Id, databaseBackupTask.Task.Name, databaseBackupTask.ServerAddress, existingDatabasesList.Count);

            var existingDatabaseNames = existingDatabasesList
                .Select(databaseItem => databaseItem.DbName)
                .ToList();

            var databases = databaseManager.GetAllDatabasesInSystem().ToList();

            // Server databases are formatted as instance, separator, database name. A stored or
            // selected name counts as present only when it equals one of these strings exactly.
            var existingDatabasesOnServer = databases
                .Select(item => $"{item.InstanceName}{Utility.ServerDatabaseSeparator}{item.DatabaseName}")
                .ToList();

            // Except compares exact strings and also drops duplicates, so a name selected twice
            // yields one new item. New items start in the created status.
            var newDatabases = selectedDatabaseNames
                .Except(existingDatabaseNames)
                .Select(databaseName => new DatabaseBackupItem
                {
                    DbName = databaseName,
                    StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusCreated.Id
                })
                .ToList();

            Logger.LogDebug("Updating database list. Task: {Id}-{Name}, Server: {ServerAddress}, Number of new databases: {Count}", databaseBackupTask.Id, databaseBackupTask.Task.Name, databaseBackupTask.ServerAddress, newDatabases.Count);

            if (newDatabases.Any())
            {
                Logger.LogDebug("Following Database Backup Items will be created cloud-side.. \n\t{NewDatabaseBackupItems}", string.Join("\n\t", newDatabases.Select(dbbi => $"'{dbbi.DbName}'")));

                var cloudSideCreatedDatabaseBackupItems = (await databaseBackupApiClient
                    .CreateDatabaseBackupItemsAsync(newDatabases))
                    .ToList();

                Logger.LogDebug("Following Database Backup Items created cloud-side.. \n\t{NewCloudSideDatabaseBackupItems}", string.Join("\n\t", cloudSideCreatedDatabaseBackupItems.Select(dbbi => $"{dbbi.Id}-'{dbbi.DatabaseName}'")));

                // An empty cloud response returns before anything is inserted or any status is
                // changed, so existing items keep their state in that case.
                if (!cloudSideCreatedDatabaseBackupItems.Any())
                {
                    return false;
                }

                foreach (var newDatabaseItem in newDatabases)
                {
                    newDatabaseItem.DatabaseBackupTask = databaseBackupTask;

                    // Each new item takes the id of the cloud record whose DatabaseName equals its
                    // trimmed DbName. First throws when the response has no such record, and items
                    // inserted earlier in the loop stay inserted.
                    newDatabaseItem.CloudId = cloudSideCreatedDatabaseBackupItems
                        .First(cdbbi => cdbbi.DatabaseName.Equals(newDatabaseItem.DbName.Trim()))
                        .Id;

                    await databaseBackupItemRepository
                        .CreateAsync(newDatabaseItem);
                }
            }

            var removedDatabases = new List<DatabaseBackupItem>();

            var databasesToBeRemoved = new List<DatabaseBackupItem>();

            var changesSubmitted = true;

            foreach (var existingDatabaseBackupItem in existingDatabasesList)
            {
                // Example: stored items A and B, selected {A, C}, server reports {A, C}; the
                // intersection is {A, C}, so A is kept and B is marked missing.
                var databaseMissingOnServer = !selectedDatabaseNames
                    .Intersect(existingDatabasesOnServer)
                    .Contains(existingDatabaseBackupItem.DbName);

                var databaseBackupItemStatusType = databaseMissingOnServer ?
                    Context.Data.Lookup.DatabaseBackupStatusDisabled :
                    Context.Data.Lookup.DatabaseBackupStatusCreated;

                // The stored status is collapsed to two states: any active task status lookup
                // counts as created, anything else as disabled. An item is touched only when this
                // effective state differs from the target.
                var currentStatusType = Context.Data.Lookup.ActiveTaskStatusLookups.Any(lookup => lookup.Id == existingDatabaseBackupItem.StatusType.Id) ?
                    Context.Data.Lookup.DatabaseBackupStatusCreated :
                    Context.Data.Lookup.DatabaseBackupStatusDisabled;

                if (currentStatusType.Id != databaseBackupItemStatusType.Id)
                {
                    // Only moves to disabled are reported as removals; items moving back to
                    // created are updated but not listed in the removal notification.
                    if (databaseBackupItemStatusType == Context.Data.Lookup.DatabaseBackupStatusDisabled)
                    {
                        removedDatabases.Add(existingDatabaseBackupItem);
                    }

                    // The flag, the status object and its id are kept in agreement so the batch
                    // update sees one consistent state.
                    existingDatabaseBackupItem.IsBackupEnabled = databaseBackupItemStatusType == Context.Data.Lookup.DatabaseBackupStatusCreated;

                    existingDatabaseBackupItem.StatusType = databaseBackupItemStatusType;

                    existingDatabaseBackupItem.StatusTypeId = existingDatabaseBackupItem.StatusType.Id;

                    // Despite its name, this list holds every item whose status flipped in either
                    // direction, including re-enabled ones.
                    databasesToBeRemoved.Add(existingDatabaseBackupItem);
                }
            }

            if (databasesToBeRemoved.Any())
            {
                // The return value takes the batch result here; it stays true when no item changed
                // status.
                changesSubmitted = await UpdateDatabaseBackupItemsAsync(databasesToBeRemoved);
            }

            Logger.LogDebug("Updating database list. Task: {Id}-{Name}, Server: {ServerAddress}, Number of removed databases: {Count}", databaseBackupTask.Id, databaseBackupTask.Task.Name, databaseBackupTask.ServerAddress, removedDatabases.Count);

            // Notifications are queued whether or not the batch update succeeded.
            if (newDatabases.Any())
            {
                Context.Runtime.Notifications.Add(Context
                    .ObjectFactory
                    .CreateNotification(this, NotificationType.Client, NotificationTarget.Client, NotificationPriority.Low, "Database List Changed", $"Added Databases: {string.Join(",", newDatabases.Select(db => db.DbName))}"));
            }

            if (removedDatabases.Any())
            {
                Context.Runtime.Notifications.Add(Context
                    .ObjectFactory
                    .CreateNotification(this, NotificationType.Client, NotificationTarget.Client, NotificationPriority.Low, "Database List Changed", $"Removed Databases: {string.Join(",", removedDatabases.Select(db => db.DbName))}"));
            }

            return changesSubmitted;
        }
    }
}
