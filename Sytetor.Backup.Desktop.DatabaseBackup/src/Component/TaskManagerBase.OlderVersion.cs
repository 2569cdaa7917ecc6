/*
 * Decides, from the statuses of a database backup task and its per-database items, whether the
 * task may advance, and keeps item statuses, error logs and history records in step. Entities are
 * read and saved through the repositories on BackupRepositoryFactory.Instance, and each status is
 * classified by the lookup groups in Context.Data.Lookup (in-progress, finished, successful,
 * inactive). The two update-state event handlers route an incoming item or task one of two ways.
 * Either they push an in-progress status down to every enabled item through
 * UpdateAllDatabaseStatus, or they ask AreNextTaskActionsEnabled and then call
 * MoveToTaskNextStatus or BackupEngine.PrepareMainBackupTaskRetrial. Every per-item status change
 * goes through UpdateDatabaseStatus, which records the old-to-new change before saving.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using System.Linq;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Component;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Event;
using Sytetor.Backup.Desktop.Interoperability.Helper;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.Data;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    /// <summary>
    /// Abstract base for database backup task managers, working on an IDatabaseBackupContext whose
    /// lookups and global configuration every method below reads.
    /// </summary>
    public abstract class TaskManagerBase : EntityComponentBase<IDatabaseBackupContext>
    {
        #region Task Operations
        /// <summary>
        /// Answers whether the task may move on. A task not in an in-progress status yields true at
        /// once. Otherwise the result is the successful or finished flag computed over its items,
        /// unless one of the two early-return branches yields false. The branches that clear error
        /// logs do not change the result. Example: task in progress, retry off, items A
        /// (IsBackupEnabled false) and B (finished status): areAllDatabaseFinished is true, errors
        /// are cleared, and the method returns true.
        /// </summary>
        protected async Task<bool> AreNextTaskActionsEnabled(long databaseBackupTaskId)
        {
            // The task's StatusTypeId chooses the branch below.
            var databaseBackupTask = await BackupRepositoryFactory.Instance.DatabaseBackupTaskRepository.FirstWhereAsync(dbbt => dbbt.Id.Equals(databaseBackupTaskId));

            // The three id sets are deferred LINQ projections, re-evaluated each time Contains is
            // called on them.
            var finishedTaskStatusIds = Context.Data.Lookup.FinishedTaskStatusLookups.Select(lookup => lookup.Id);
            var successfulTaskStatusIds = Context.Data.Lookup.SuccessfulTaskStatusLookups.Select(lookup => lookup.Id);
            var inactiveTaskStatusIds = Context.Data.Lookup.InactiveTaskStatusLookups.Select(lookup => lookup.Id);

            // Set only when the task is not in progress, and then it alone makes the result true.
            bool areAllDatabaseSameStatus = false;

            bool areAllDatabaseFinished = false;
            bool areAllDatabaseSuccessful = false;
            bool areAllDatabaseActive = false;

            if (Context.Data.Lookup.InProgressTaskStatusLookups.Any(lookup => lookup.Id == databaseBackupTask.StatusTypeId))
            {
                var databaseBackupItems = await GetDatabaseBackupItemList(databaseBackupTaskId);

                // An item counts as finished when its backup flag is off, when it carries the
                // disabled status, or when its status is a finished one. All returns true on an
                // empty list, so a task with no items counts as finished and successful.
                areAllDatabaseFinished = databaseBackupItems.All(dbbi => !dbbi.IsBackupEnabled || dbbi.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusDisabled.Id || finishedTaskStatusIds.Contains(dbbi.StatusTypeId));
                areAllDatabaseSuccessful = databaseBackupItems.All(dbbi => !dbbi.IsBackupEnabled || successfulTaskStatusIds.Contains(dbbi.StatusTypeId));
                // Unlike the finished and successful checks, one item with backup turned off makes
                // this false.
                areAllDatabaseActive = databaseBackupItems.All(dbbi => dbbi.IsBackupEnabled && Context.Data.Lookup.InProgressTaskStatusLookups.Any(lookup => lookup.Id == dbbi.StatusTypeId));
                var areAllDatabaseInActive = databaseBackupItems.All(dbbi => !dbbi.IsBackupEnabled || inactiveTaskStatusIds.Contains(dbbi.StatusTypeId));
                var areAllDatabaseCancelled = databaseBackupItems.All(dbbi => dbbi.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusCancelled.Id);
                var areAllDatabaseActualCancelled = databaseBackupItems.All(dbbi => dbbi.IsBackupEnabled && Context.Data.Lookup.InProgressTaskStatusActualLookups.Any(lookup => lookup.Id == dbbi.StatusTypeId));
                // Unlike the inactive check above, items with backup turned off get no exemption
                // here.
                var areAllDatabaseCreated = databaseBackupItems.All(dbbi => inactiveTaskStatusIds.Contains(dbbi.StatusTypeId));
                var areAllDatabaseActualCreated = databaseBackupItems.All(dbbi => dbbi.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusCreated.Id);

                // Retry applies only when the flag is set and RetryCount is above zero.
                var isTaskToBeRetried = IsBackupTaskRetryEnabled(databaseBackupTask);

                // The checks run in order and the first match wins. 1) Finished without retry, or
                // a retry / not-all-successful case whose histories pass
                // AreAllHistoriesActuallyCompleted: clear errors. 2) All cancelled: clear errors.
                // 3) All active without retry, or a retry / not-all-inactive case whose histories
                // fail that check: return false. 4) All created: return false. 5) Otherwise clear
                // errors only when no retry applies. The history query runs only when && and ||
                // short-circuiting reach it.
                if ((!isTaskToBeRetried && areAllDatabaseFinished) || ((isTaskToBeRetried || !areAllDatabaseSuccessful) &&
                    await AreAllHistoriesActuallyCompleted(databaseBackupTask, BackupRepositoryFactory.Instance.DbBackupHistoryRepository)))
                    await ClearTaskErrors(databaseBackupItems.Cast<AuditableBaseEntity<long>>());
                else if (areAllDatabaseCancelled || areAllDatabaseActualCancelled)
                    await ClearTaskErrors(databaseBackupItems.Cast<AuditableBaseEntity<long>>());
                else if ((areAllDatabaseActive && !isTaskToBeRetried) || ((isTaskToBeRetried || !areAllDatabaseInActive) &&
                    !await AreAllHistoriesActuallyCompleted(databaseBackupTask, BackupRepositoryFactory.Instance.DbBackupHistoryRepository)))
                    return areAllDatabaseSuccessful = areAllDatabaseFinished = false;
                else if (areAllDatabaseCreated || areAllDatabaseActualCreated)
                    return areAllDatabaseSuccessful = areAllDatabaseFinished = false;
                else if (!isTaskToBeRetried)
                    await ClearTaskErrors(databaseBackupItems.Cast<AuditableBaseEntity<long>>());
            }
            else
                areAllDatabaseSameStatus = true;

            // Example: in progress, retry on, all items successful, and branch 1 taken: the result
            // is true through areAllDatabaseSuccessful.
            return areAllDatabaseSameStatus || areAllDatabaseSuccessful || areAllDatabaseFinished;
        }

        /// <summary>
        /// With a task id, returns every item of that task, including deleted ones. With null,
        /// returns items of all tasks whose status is not deleted. The result is materialised into
        /// a list, so callers can enumerate it repeatedly.
        /// </summary>
        protected async Task<IEnumerable<DatabaseBackupItem>> GetDatabaseBackupItemList(long? databaseBackupTaskId)
        {
            return (await BackupRepositoryFactory.Instance.DatabaseBackupItemRepository.QueryLazyAsync(dbbi => databaseBackupTaskId != null ? dbbi.DatabaseBackupTaskId == databaseBackupTaskId.Value
                : dbbi.StatusTypeId != Context.Data.Lookup.DatabaseBackupStatusDeleted.Id)).ToList();
        }

        /// <summary>
        /// Returns false as soon as any item of the task is already in a successful status.
        /// Otherwise it picks a backup type and returns true only if some history of the task
        /// started on or before now minus that type's ForceFullBackup days.
        /// </summary>
        protected async Task<bool> IsTimeToCreateFullBackup(long databaseBackupTaskId)
        {
            var databaseBackupTask = await BackupRepositoryFactory.Instance.DatabaseBackupTaskRepository.FirstWhereAsync(dbbt => dbbt.Id.Equals(databaseBackupTaskId));
            // Reloads the task with its related paths named as strings, so Task.TaskSchedule and
            // DbBackupType are populated for the queries below.
            databaseBackupTask = (await BackupRepositoryFactory.Instance.DatabaseBackupTaskRepository.QueryLazyAsync(dbbt =>
                dbbt.Id.Equals(databaseBackupTaskId), nameof(DatabaseBackupTask.Task), nameof(TaskSchedule), nameof(DatabaseBackupTask.DatabaseBackupItems), nameof(DatabaseBackupTask.DbBackupType),
                nameof(DbBackupType.ParentDbBackupType), nameof(DbBackupType.DbBackupHistories), nameof(DbBackupType.DbBackupSize), $"{nameof(DatabaseBackupTask)}.{nameof(DatabaseBackupTask.Task)}.{nameof(SytetorBackupTask.TaskHistories)}")).FirstOrDefault();
            var successfulTaskStatusIds = Context.Data.Lookup.SuccessfulTaskStatusLookups.Select(lookup => lookup.Id);

            var databaseBackupItems = await GetDatabaseBackupItemList(databaseBackupTaskId);
            if (databaseBackupItems.Any(item => successfulTaskStatusIds.Contains(item.StatusTypeId)))
                return false;

            // Only histories started at or after the schedule's LastExecutionTime are considered
            // when choosing the backup type.
            var dbbHistories = await BackupRepositoryFactory.Instance.DbBackupHistoryRepository.QueryLazyAsync(history => history.DatabaseBackupItem.DatabaseBackupTask.Id == databaseBackupTaskId && history.StartTime >= databaseBackupTask.Task.TaskSchedule.LastExecutionTime);
            // Orders by end time (start plus Duration seconds) ascending, so FirstOrDefault takes
            // the history that ended earliest, or null when there is none.
            var latestDbbHistory = dbbHistories.OrderBy(history => history.StartTime.AddSeconds(history.Duration)).FirstOrDefault();
            // The task's own backup type is the default that supplies ForceFullBackup.
            var dbbTypeToBeChecked = databaseBackupTask.DbBackupType;
            // With no history or no parent type, the null-conditional chain yields null and the
            // default type is kept. When the parent of the history's type is the incremental type,
            // that parent is used instead.
            if (latestDbbHistory?.DbBackupType.ParentDbBackupType?.Id == Context.Data.Lookup.DBBackupTypeIncremental.Id)
                dbbTypeToBeChecked = latestDbbHistory.DbBackupType.ParentDbBackupType;

            // ForceFullBackup is a day count subtracted from the current UTC time, e.g. 7 gives a
            // limit seven days ago.
            var dateLimit = DateTime.UtcNow.AddDays(-dbbTypeToBeChecked.ForceFullBackup);
            // This query is not limited to the current execution window: any history of the task
            // older than the limit counts.
            var dbbHistoriesWithinForceFullBackupPeriod = await BackupRepositoryFactory.Instance.DbBackupHistoryRepository.QueryLazyAsync(dbBH => dbBH.DatabaseBackupItem.DatabaseBackupTask.Id == databaseBackupTaskId && dbBH.StartTime <= dateLimit);

            // One matching history is enough for true, and none gives false.
            return dbbHistoriesWithinForceFullBackupPeriod.ToList().Count > 0;
        }

        /// <summary>
        /// True when every item is successful, or every item is cancelled, or no item is in the
        /// created status. An empty list gives true. The method awaits nothing, so it completes
        /// synchronously.
        /// </summary>
        protected async Task<bool> AreAllDatabasesInSameStatus(IEnumerable<DatabaseBackupItem> databaseBackupItems)
        {
            var successfulTaskStatusIds = Context.Data.Lookup.SuccessfulTaskStatusLookups.Select(lookup => lookup.Id);
            var areAllDatabaseSuccessful = databaseBackupItems.All(item => successfulTaskStatusIds.Contains(item.StatusTypeId));

            if (areAllDatabaseSuccessful)
                return true;

            var areAllDatabaseCancelled = databaseBackupItems.All(item => item.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusCancelled.Id);

            if (areAllDatabaseCancelled)
                return true;

            // Example: statuses [Created, Running] give false, while [Running, Failed] give true.
            var areAreAllDatabaseChanged = databaseBackupItems.All(item => item.StatusTypeId != Context.Data.Lookup.DatabaseBackupStatusCreated.Id);

            if (areAreAllDatabaseChanged)
                return true;

            return false;
        }

        /// <summary>
        /// Clears and saves the items one at a time, awaiting each save before the next. Each entry
        /// is cast back to DatabaseBackupItem, so any other entity type throws
        /// InvalidCastException.
        /// </summary>
        protected async Task ClearTaskErrors(IEnumerable<AuditableBaseEntity<long>> databaseBackupItems)
        {
            foreach (var item in databaseBackupItems)
            {
                item.ClearErrorLog();
                await BackupRepositoryFactory.Instance.DatabaseBackupItemRepository.UpdateAsync((DatabaseBackupItem)item);
            }
        }

        /// <summary>
        /// One name is returned per history record, so a database with several histories appears
        /// several times. Callers only test membership with Contains.
        /// </summary>
        protected async Task<List<string>> GetExistingDatabaseNames(long databaseBackupTaskId)
        {
            var dbBackupHistories = await BackupRepositoryFactory.Instance.DbBackupHistoryRepository.QueryLazyAsync(dbbh => dbbh.DatabaseBackupItem.DatabaseBackupTask.Id == databaseBackupTaskId);
            return dbBackupHistories.Select(dbbh => dbbh.DatabaseBackupItem.DbName).ToList();
        }

        /// <summary>
        /// Builds one item object, with id 0, for each selected database name, without looking for
        /// an existing item for that name. The names come from the caller or, when none are given,
        /// from the database server. Each status is Created or Disabled, decided per name below.
        /// </summary>
        protected async Task<List<DatabaseBackupItem>> ExtractDatabaseBackupItems(long databaseBackupTaskId, ActivityCharacteristics updateSource, IEnumerable<string> callerSelectedDatabaseNames = null)
        {
            // Database configurations are paired with server configurations by an equal Id, the
            // same pairing used for the database server configuration below.
            var serverConfiguration = Context.Data.GlobalConfiguration.ServerConfigurations.FirstOrDefault(sc => sc.ServerConfigurationType.Equals(ServerConfigurationType.BackupSoftware));
            var databaseConfiguration = Context.Data.GlobalConfiguration.DatabaseConfigurations.FirstOrDefault(dc => dc.Id == serverConfiguration.Id);

            var databaseBackupTask = (await BackupRepositoryFactory.Instance.DatabaseBackupTaskRepository.QueryLazyAsync(dbbt => dbbt.Id.Equals(databaseBackupTaskId),
                nameof(DatabaseBackupTask.Task), nameof(DatabaseBackupTask.DatabaseBackupItems))).FirstOrDefault();

            List<string> selectedDatabaseNames = new List<string>();
            // An empty caller list is treated like null and falls back to asking the server.
            if (callerSelectedDatabaseNames != null && callerSelectedDatabaseNames.Count() > 0)
                selectedDatabaseNames.AddRange(callerSelectedDatabaseNames);
            else
            {
                var configuration = Context.Data.GlobalConfiguration;
                // If no DatabaseServer configuration exists, the ?. yields null, nothing matches,
                // and dBConfiguration is null.
                var dBConfiguration = configuration.DatabaseConfigurations.FirstOrDefault(dc => dc.Id == configuration.ServerConfigurations.FirstOrDefault(sc => sc.ServerConfigurationType.Equals(ServerConfigurationType.DatabaseServer))?.Id);

                // The server type comes from the task's first existing item, and is null when the
                // task has none. Result blocks until the name list has been fetched.
                selectedDatabaseNames.AddRange(Context.ObjectFactory.CreateDatabaseApi(databaseBackupTask.DatabaseBackupItems.FirstOrDefault()?.DbServerType).GetDatabaseNames(dBConfiguration, out var message).Result);
            }

            var existingDatabaseNames = await GetExistingDatabaseNames(databaseBackupTaskId);

            return selectedDatabaseNames.Select(databaseName =>
            {
                // Example: no caller names, server names [A, B, C], history for A only. With
                // ConfigurationChangedWithSave and BackupNewDbs set, all three are Created. With
                // any other update source, only A is Created and B and C are Disabled.
                var status = (callerSelectedDatabaseNames?.Contains(databaseName) ?? false) || existingDatabaseNames.Contains(databaseName) || (updateSource == ActivityCharacteristics.ConfigurationChangedWithSave && databaseBackupTask.BackupNewDbs && !existingDatabaseNames.Contains(databaseName))
                    ? Context.Data.Lookup.DatabaseBackupStatusCreated : Context.Data.Lookup.DatabaseBackupStatusDisabled;
                // The enabled flag is true exactly when the chosen status is Created. The
                // timestamp is local time from DateTime.Now.
                return Context.ObjectFactory.CreateDatabaseBackupItem(0, databaseBackupTask.Id, databaseBackupTask, null, databaseName,
                    null, status == Context.Data.Lookup.DatabaseBackupStatusCreated, null, status.Id, status, DateTime.Now, "");
            }).ToList();
        }

        /// <summary>
        /// Mutates the passed list in place. Entries that are DatabaseBackupItemInfo are linked to
        /// an existing item of the task. Plain DatabaseInfo entries get a new item whose Id is
        /// copied back onto the entry.
        /// </summary>
        public async Task UpdateMissingDatabaseBackupItems(long databaseBackupTaskId, ActivityCharacteristics updateSource, List<DatabaseInfo> databases)
        {
            var databaseBackupTask = (await BackupRepositoryFactory.Instance.DatabaseBackupTaskRepository.QueryLazyAsync(dbbt => dbbt.Id.Equals(databaseBackupTaskId),
                nameof(DatabaseBackupTask.Task), nameof(DatabaseBackupTask.DatabaseBackupItems))).FirstOrDefault();

            databases.ForEach(database =>
            {
                if(database is DatabaseBackupItemInfo cdbbi)
                {
                    // A known item id takes precedence. Otherwise the match is by server type and
                    // name, trimming only the incoming name, so stored names with extra spaces do
                    // not match.
                    var dbBackupItem = databaseBackupTask.DatabaseBackupItems.Where(dbbi => cdbbi.DatabaseBackupItemId != null ? dbbi.Id == cdbbi.DatabaseBackupItemId
                        : dbbi.DbServerType.Equals(cdbbi.DbServerType) && dbbi.DbName.Equals(cdbbi.DatabaseName.Trim())).FirstOrDefault();

                    // When nothing matches, the entry's DatabaseBackupItemId is left unchanged.
                    if (dbBackupItem != null)
                        cdbbi.DatabaseBackupItemId = dbBackupItem.Id;
                }
                else
                {
                    // The new item is Created when the entry has backup enabled, otherwise
                    // Disabled.
                    var newDatabaseItem = Context.ObjectFactory.CreateDatabaseBackupItem(0, databaseBackupTaskId, databaseBackupTask, null, database.DatabaseName,
                        null, database.IsDatabaseBackupEnabled ? Context.Data.Lookup.DatabaseBackupStatusCreated : Context.Data.Lookup.DatabaseBackupStatusDisabled);

                    database.DatabaseBackupItemId = newDatabaseItem.Id;
                }
            });
        }

        /// <summary>
        /// Every entry is cast to DatabaseBackupItemInfo, so a plain DatabaseInfo in the list
        /// throws InvalidCastException. One item is created per entry and nothing is written back
        /// to the list.
        /// </summary>
        public async Task UpdateMissingDatabaseBackupItemsAfterPull(long databaseBackupTaskId, List<DatabaseInfo> databases)
        {
            var databaseBackupTask = (await BackupRepositoryFactory.Instance.DatabaseBackupTaskRepository.QueryLazyAsync(dbbt => dbbt.Id.Equals(databaseBackupTaskId),
                nameof(DatabaseBackupTask.Task), nameof(DatabaseBackupTask.DatabaseBackupItems))).FirstOrDefault();

            databases.Cast<DatabaseBackupItemInfo>().ToList().ForEach(cdbbi =>
            {
                var newDatabaseItem = Context.ObjectFactory.CreateDatabaseBackupItem(0, databaseBackupTaskId, databaseBackupTask, null, cdbbi.DatabaseName,
                null, cdbbi.IsDatabaseBackupEnabled ? Context.Data.Lookup.DatabaseBackupStatusCreated : Context.Data.Lookup.DatabaseBackupStatusDisabled);
            });
        }

        /// <summary>
        /// Does nothing when the item already has the target status id. The databaseBackupTaskId
        /// argument is not read.
        /// </summary>
        public async Task UpdateDatabaseStatus(long? databaseBackupTaskId, DatabaseBackupItem dbbi, Lookup status)
        {
            if (!dbbi.StatusTypeId.Equals(status.Id))
            {
                // StatusType is first set to the lookup for the current id, so the change is
                // recorded with the old status as its starting point. An id missing from
                // DatabaseBackupStatusLookups records null as the old status.
                dbbi.StatusType = Context.Data.Lookup.DatabaseBackupStatusLookups.FirstOrDefault(lookup => lookup.Id == dbbi.StatusTypeId);
                await RecordDatabaseBackupStatusChange(dbbi, status);

                // The new status is applied only after the change has been recorded, and the
                // item's error log is cleared in the same save.
                dbbi.StatusType = status;
                dbbi.ClearErrorLog();
                await BackupRepositoryFactory.Instance.DatabaseBackupItemRepository.UpdateAsync(dbbi);
            }
        }

        /// <summary>
        /// Only items with backup enabled are changed, and when filterStatus is given only those
        /// currently in it. A null task id reaches the non-deleted items of all tasks.
        /// </summary>
        public async Task UpdateAllDatabaseStatus(long? databaseBackupTaskId, Lookup status, Lookup filterStatus = null)
        {
            var databaseBackupItems = await GetDatabaseBackupItemList(databaseBackupTaskId);
            var filteredDatabaseBackupitems = databaseBackupItems.Where(dbbi => dbbi.IsBackupEnabled && (filterStatus == null || dbbi.StatusTypeId == filterStatus.Id)).ToList();

            // Updates run sequentially, each save awaited before the next.
            for (int index = 0; index < filteredDatabaseBackupitems.Count; index++)
            {
                var dbbi = filteredDatabaseBackupitems[index];
                await UpdateDatabaseStatus(databaseBackupTaskId, dbbi, status);
            }
        }
        #endregion

        #region History Management

        /// <summary>
        /// For each item, finds its newest history by StartTime, copies the item's current status
        /// onto it and saves it. Each item is expected to have at least one history, since the
        /// first history found is dereferenced directly.
        /// </summary>
        protected async Task RecordBakupTaskHistory(List<DatabaseBackupItem> databaseBackupItems)
        {
            for (int index = 0; index < databaseBackupItems.Count; index++)
            {
                var databaseBackupItem = databaseBackupItems[index];
                var dbBackupHistories = (await BackupRepositoryFactory.Instance.DbBackupHistoryRepository.QueryLazyAsync(dbBH => dbBH.DatabaseBackupItem.DatabaseBackupTask.Id == databaseBackupItem.DatabaseBackupTaskId &&
                    dbBH.DatabaseBackupItem.Id == databaseBackupItem.Id, nameof(DbBackupHistory.StatusType), $"{nameof(DbBackupHistory.DatabaseBackupItem)}.{nameof(DatabaseBackupItem.DatabaseBackupTask)}")).OrderByDescending(history => history.StartTime);
                var dbBackupHistory = dbBackupHistories?.FirstOrDefault();
                dbBackupHistory.DatabaseBackupItem = databaseBackupItem;
                dbBackupHistory.StatusType = databaseBackupItem.StatusType;
                await BackupRepositoryFactory.Instance.DbBackupHistoryRepository.UpdateAsync(dbBackupHistory);
            }
        }

        #endregion

        #region Task Event Handling
        /// <summary>
        /// A null argument does nothing. When an item is given, errors are cleared for all items of
        /// the event's task, but only if that item belongs to the task. This branch also reads
        /// DatabaseBackupTask.Id, so the task must be set as well.
        /// </summary>
        public async Task ReceiveClearTaskErrors(ClearTaskErrorEventArgs cteArgs)
        {
            if(cteArgs != null)
            {
                if (cteArgs.DatabaseBackupItem != null)
                {
                    var databaseBackupItems = await GetDatabaseBackupItemList(cteArgs.DatabaseBackupTask.Id);
                    if(databaseBackupItems.Any(item => item.Id == cteArgs.DatabaseBackupItem.Id))
                        await ClearTaskErrors(databaseBackupItems);
                }
                else if (cteArgs.DatabaseBackupTask != null)
                {
                    var databaseBackupItems = await GetDatabaseBackupItemList(cteArgs.DatabaseBackupTask.Id);
                    await ClearTaskErrors(databaseBackupItems);
                }
            }
        }

        /// <summary>
        /// For an item, the task comes from the item or from a reload. For a task, its status is
        /// filled in if missing. Then either an in-progress status is spread to all enabled items,
        /// or the task is advanced or prepared for retrial depending on AreNextTaskActionsEnabled.
        /// </summary>
        public async Task ReceiveUpdateTaskState(EventArgsEntity args)
        {
            if (args != null)
            {
                if (args.Entity != null)
                {
                    if (args.Entity is DatabaseBackupItem databaseBackupItem)
                    {
                        DatabaseBackupTask databaseBackupTask = null;
                        if (databaseBackupItem.DatabaseBackupTask != null)
                            databaseBackupTask = databaseBackupItem.DatabaseBackupTask;
                        else
                        {
                            // The item is re-read by id with its status and task, and the local
                            // variable is replaced by the reloaded entity.
                            databaseBackupItem = ((IEnumerable<DatabaseBackupItem>)await BackupRepositoryFactory.Instance.DatabaseBackupItemRepository.QueryLazyAsync(dbbi => dbbi.Id == databaseBackupItem.Id, nameof(DatabaseBackupItem.StatusType), nameof(DatabaseBackupItem.DatabaseBackupTask))).FirstOrDefault();
                            databaseBackupTask = databaseBackupItem.DatabaseBackupTask;
                        }

                        if (databaseBackupTask != null)
                        {
                            // Example: an item reports an in-progress status while its task is in
                            // no in-progress status. That item status is then applied to every
                            // enabled item of the task.
                            if (Context.Data.Lookup.InProgressTaskStatusLookups.Any(lookup => lookup.Id == databaseBackupItem.StatusTypeId)
                                && Context.Data.Lookup.InProgressTaskStatusLookups.Any(lookup => lookup.Id == databaseBackupTask.StatusTypeId) == false)
                                await UpdateAllDatabaseStatus(databaseBackupTask.Id, Context.Data.Lookup.InProgressTaskStatusLookups.FirstOrDefault(lookup => lookup.Id == databaseBackupItem.StatusTypeId));
                            else if (await AreNextTaskActionsEnabled(databaseBackupTask.Id))
                                await MoveToTaskNextStatus(databaseBackupTask);
                            else
                                await BackupEngine.PrepareMainBackupTaskRetrial(databaseBackupTask);
                        }
                    }
                    else if(args.Entity is DatabaseBackupTask databaseBackupTask)
                    {
                        // The status is looked up only when it is missing. The conditions below
                        // compare StatusTypeId.
                        if (databaseBackupTask.StatusType == null)
                            databaseBackupTask.StatusType = (await BackupRepositoryFactory.Instance.DatabaseBackupTaskRepository.QueryLazyAsync(dbbt => dbbt.Id == databaseBackupTask.Id, nameof(DatabaseBackupTask.StatusType))).FirstOrDefault().StatusType;

                        // An in-progress task is spread to its items only while at least one item
                        // is still in the created status, and AreAllDatabasesInSameStatus reports
                        // that case. Otherwise the task is advanced or set up for retrial.
                        if (Context.Data.Lookup.InProgressTaskStatusLookups.Any(lookup => lookup.Id == databaseBackupTask.StatusTypeId)
                            && await AreAllDatabasesInSameStatus(await GetDatabaseBackupItemList(databaseBackupTask.Id)) == false)
                            await UpdateAllDatabaseStatus(databaseBackupTask.Id, Context.Data.Lookup.InProgressTaskStatusLookups.FirstOrDefault(lookup => lookup.Id == databaseBackupTask.StatusTypeId));
                        else if (await AreNextTaskActionsEnabled(databaseBackupTask.Id))
                            await MoveToTaskNextStatus(databaseBackupTask);
                        else
                            await BackupEngine.PrepareMainBackupTaskRetrial(databaseBackupTask);
                    }
                }
            }
        }

        /// <summary>
        /// Same decisions as ReceiveUpdateTaskState, except the item path uses the item's
        /// DatabaseBackupTask directly, without reloading, so that navigation must already be
        /// loaded on the incoming item.
        /// </summary>
        public async Task ReceiveUpdateTaskStateWithState(EventArgsEntity args)
        {
            if (args != null)
            {
                if (args.Entity != null)
                {
                    if (args.Entity is DatabaseBackupItem databaseBackupItem)
                    {
                        // The item's in-progress status is spread to all enabled items of the task
                        // only when the task itself is not in progress.
                        if (Context.Data.Lookup.InProgressTaskStatusLookups.Any(lookup => lookup.Id == databaseBackupItem.StatusTypeId)
                            && Context.Data.Lookup.InProgressTaskStatusLookups.Any(lookup => lookup.Id == databaseBackupItem.DatabaseBackupTask.StatusTypeId) == false)
                            await UpdateAllDatabaseStatus(databaseBackupItem.DatabaseBackupTask.Id, Context.Data.Lookup.InProgressTaskStatusLookups.FirstOrDefault(lookup => lookup.Id == databaseBackupItem.StatusTypeId));
                        else if (await AreNextTaskActionsEnabled(databaseBackupItem.DatabaseBackupTask.Id))
                            await MoveToTaskNextStatus(databaseBackupItem.DatabaseBackupTask);
                        else
                            await BackupEngine.PrepareMainBackupTaskRetrial(databaseBackupItem.DatabaseBackupTask);
                    }
                    else if (args.Entity is DatabaseBackupTask databaseBackupTask)
                    {
                        // Filled in only when missing, as in the other handler.
                        if (databaseBackupTask.StatusType == null)
                            databaseBackupTask.StatusType = (await BackupRepositoryFactory.Instance.DatabaseBackupTaskRepository.QueryLazyAsync(dbbt => dbbt.Id == databaseBackupTask.Id, nameof(DatabaseBackupTask.StatusType))).FirstOrDefault().StatusType;

                        // Spreads the task's in-progress status while some item is still created,
                        // otherwise advances the task or prepares a retrial.
                        if (Context.Data.Lookup.InProgressTaskStatusLookups.Any(lookup => lookup.Id == databaseBackupTask.StatusTypeId)
                            && await AreAllDatabasesInSameStatus(await GetDatabaseBackupItemList(databaseBackupTask.Id)) == false)
                            await UpdateAllDatabaseStatus(databaseBackupTask.Id, Context.Data.Lookup.InProgressTaskStatusLookups.FirstOrDefault(lookup => lookup.Id == databaseBackupTask.StatusTypeId));
                        else if (await AreNextTaskActionsEnabled(databaseBackupTask.Id))
                            await MoveToTaskNextStatus(databaseBackupTask);
                        else
                            await BackupEngine.PrepareMainBackupTaskRetrial(databaseBackupTask);
                    }
                }
            }
        }
        #endregion

        #region Generic Change Controls

        /// <summary>
        /// Example: IsRetryEnabled true with RetryCount 0 gives false.
        /// </summary>
        private bool IsBackupTaskRetryEnabled(DatabaseBackupTask databaseBackupTask)
        {
            return databaseBackupTask.IsRetryEnabled && databaseBackupTask.RetryCount > 0;
        }

        /// <summary>
        /// True when at least one history of the task has a status other than cancelled or timed
        /// out. A task with no histories gives false. The query uses the factory's history
        /// repository.
        /// </summary>
        private async Task<bool> AreAllHistoriesActuallyCompleted(DatabaseBackupTask databaseBackupTask, IRepository<DbBackupHistory, long> repository)
        {
            var dbBackupHistories = await BackupRepositoryFactory.Instance.DbBackupHistoryRepository.QueryLazyAsync(dbBackupHistory =>
                dbBackupHistory.DatabaseBackupItem.DatabaseBackupTask.Id == databaseBackupTask.Id, nameof(DbBackupHistory.StatusType));
            return dbBackupHistories.Any(h => !h.StatusTypeId.Equals(Context.Data.Lookup.BackupStatusCancelled.Id) && !h.StatusTypeId.Equals(Context.Data.Lookup.BackupStatusTimedOut.Id));
        }

        /// <summary>
        /// Sends the item's current StatusType as the old status, so callers must set StatusType to
        /// the previous status first, as UpdateDatabaseStatus does.
        /// </summary>
        private async Task RecordDatabaseBackupStatusChange(DatabaseBackupItem databaseBackupItem, Lookup newStatus)
        {
            await DatabaseEventService.RecordDBBackupStatusChange(databaseBackupItem.StatusType, newStatus);
        }
        #endregion
    }
}
