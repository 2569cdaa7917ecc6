/*
 * Prepares and closes a database backup run for the task whose id is in Context.TaskId. Initialize
 * locks the task and builds a DatabaseBackupTaskExecutionContext through
 * CreateTaskExecutionContext. When local backup is on, it queues server-side version cleanup
 * through InitializeVersioning, then lets the task's manager initialize the context and stores it
 * in DatabaseBackupTaskSyncLookup. FinalizeTask unlocks the task, takes that same context back out
 * of the lookup and passes it to the manager's Finalize, so Initialize must run first for the same
 * task id. Profiles and items come from the local store when the task carries a synchronization
 * token, otherwise from the remote service through Transporter.
 */
using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.Interoperability.Base;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Component;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    /// <summary>
    /// Initializes and manages the database backup operation.
    /// </summary>
    public partial class TaskRunner : ComponentBase<IDatabaseBackupContext>, ITaskRunner
    {
        /// <summary>
        /// Initializes the backup operation.
        /// </summary>
        private async Task Initialize()
        {
            var taskId = this.Context.TaskId;

            var databaseBackupTask = this.Context.DatabaseBackupTaskManager.GetDatabaseBackupTask(taskId);

            // The manager that drives this run is picked by the task's TaskManagerType, the same
            // lookup FinalizeTask uses.
            var manager = this.Context.DatabaseTaskManagerLookup[databaseBackupTask.TaskManagerType];

            // The lock is taken before any context is built and is released only by
            // UnlockDatabaseBackupTask in FinalizeTask.
            this.Context.DatabaseBackupTaskManager.LockDatabaseBackupTask(taskId);

            var taskExecutionContext = await this.CreateTaskExecutionContext(databaseBackupTask);

            if (taskExecutionContext.LocalBackupEnabled)
            {
                // Called without an error action, so InitializeVersioning's parameter stays null.
                // The result is null when no item has server versions to clean up.
                taskExecutionContext.DeferredVersionTask =
                    await this.InitializeVersioning(taskExecutionContext.DatabaseBackupItems);
            }

            // Set before manager.Initialize, so any call to this action during initialization
            // drops that item from the retry set.
            taskExecutionContext.InitializationErrorAction = dbbi => taskExecutionContext.DatabaseBackupItemsToRetry.Remove(dbbi);

            await manager.Initialize(taskExecutionContext);

            var properties = taskExecutionContext.Render();

            // The rendered context decides which retry items survive. If it has no
            // "DatabaseBackupItemsToRetry" entry, the empty fallback list makes the next step
            // clear the whole retry set.
            var dbbitr = properties.GetValueOrNull<IEnumerable<DatabaseBackupItem>>("DatabaseBackupItemsToRetry") ?? new List<DatabaseBackupItem>();

            taskExecutionContext.DatabaseBackupItemsToRetry.RemoveWhere(dbbi => !dbbitr.Contains(dbbi));

            // TryAdd stores nothing when an entry for this task id already exists, and
            // FinalizeTask would then read the older context.
            this.Context.DatabaseBackupTaskSyncLookup.TryAdd(taskId, taskExecutionContext);
        }

        /// <summary>
        /// Handles error messages and logging.
        /// </summary>
        private async void TaskRunner_ErrorOccurred(Exception exception, string executionStep)
        {
        }

        /// <summary>
        /// Performs tasks that should be executed after the export is complete.
        /// </summary>
        private async Task<DatabaseBackupTaskExecutionContext> FinalizeTask(string reason)
        {
            var taskId = this.Context.TaskId;

            // The task object used to choose the manager is the one returned by unlocking, not a
            // fresh lookup.
            var databaseBackupTask = this.Context.DatabaseBackupTaskManager.UnlockDatabaseBackupTask(taskId);

            var manager = this.Context.DatabaseTaskManagerLookup[databaseBackupTask.TaskManagerType];


            // This is the context Initialize stored under the same task id. It is removed right
            // after, so a later run of that id starts without it.
            var taskExecutionContext = this.Context.DatabaseBackupTaskSyncLookup[taskId];

            this.Context.DatabaseBackupTaskSyncLookup.Remove(taskId, out _);

            // The manager returns a tuple, and its Context is what the caller receives.
            var tuple = await manager.Finalize(taskExecutionContext, reason);

            var properties = tuple.Context.Render();

            return tuple.Context;
        }

        /// <summary>
        /// Performs the actions that strategized backup should perform before and after each backup iteration.
        /// </summary>
        /// <param name="databaseBackupItem">The item to backup.</param>
        /// <param name="willBeRetried">Indicate whether the item will be queued for retry.</param>
        private async Task DatabaseBackupProcessor(DatabaseBackupItem databaseBackupItem, bool willBeRetried)
        {
        }

        /// <summary>
        /// Builds the execution context for a task. It loads the task's backup profiles, either
        /// from the local store (token present) or from the service (token absent, with new data
        /// saved locally). It then chooses which items to back up and which to retry, and copies
        /// the nullable task flags.
        /// </summary>
        private async Task<DatabaseBackupTaskExecutionContext> CreateTaskExecutionContext(DatabaseBackupTask databaseBackupTask)
        {
            // Profile ids are taken once so both the local query and the remote request can match
            // on them.
            var backupProfileIdList = databaseBackupTask.BackupProfiles.Select(bp => bp.Id).ToList();

            var backupProfiles = new List<BackupProfile>();

            // Reset per run. It is raised once per distinct profile expanded in the remote branch
            // and stays 0 when the token branch is taken.
            this.Context.MetadataRetrievalTally = 0;

            // A null Generics makes the ?. expression null, which is not true, so the remote
            // branch runs.
            if (databaseBackupTask.Generics?.ContainsKey("DatabaseBackupItemSynchronizationToken") == true)
            {
                backupProfiles.AddRange(
                    this.Context.LocalConnection.BackupProfiles.Where(bp => backupProfileIdList.Contains(bp.Id))
                );
            }
            else
            {
                // Connection profiles are requested because each fetched profile's ConnProfile is
                // expanded into items below.
                var backupProfileDto = new BackupProfileDto
                {
                    AsCollection = true,
                    IdCollection = backupProfileIdList,
                    IncludeConnectionProfiles = true
                };

                var retrieveBackupProfilesCommand = ApiCommand.Create(Commands.Retrieve, JObject.FromObject(backupProfileDto));

                var commandResult = await this.Transporter.Send(retrieveBackupProfilesCommand);

                var backupProfilesRecord = commandResult.Content.ToObject<RetrieveBackupProfilesRecord>();

                backupProfiles.AddRange(backupProfilesRecord.BackupProfiles);

                var databaseBackupItems = new HashSet<DatabaseBackupItem>();

                // Distinct and the HashSet rely on the equality of BackupProfile and
                // DatabaseBackupItem. Two profiles listing the same item therefore add it once
                // only if the item type treats them as equal.
                foreach (var backupProfile in backupProfiles.Distinct())
                {
                    foreach (var databaseBackupItem in backupProfile.ConnProfile.GetDatabaseBackupItems(this.Context.AddOnOptions))
                    {
                        databaseBackupItems.Add(databaseBackupItem);
                    }

                    this.Context.MetadataRetrievalTally++;
                }

                // The fetched profiles and items that are not stored yet are saved locally. A later
                // token-based run reads them from here.
                var storedBackupProfileIds = this.Context.LocalConnection.BackupProfiles.Select(x => x.Id).ToHashSet();
                // Only Ids are compared, so a stored row with a matching Id is kept as it is and
                // not updated from the fetched copy.
                var storedDatabaseBackupItemIds = this.Context.LocalConnection.DatabaseBackupItems.Select(x => x.Id).ToHashSet();
                this.Context.LocalConnection.BackupProfiles.AddRange(backupProfiles.Where(bp => !storedBackupProfileIds.Contains(bp.Id)));
                this.Context.LocalConnection.DatabaseBackupItems.AddRange(databaseBackupItems.Where(dbi => !storedDatabaseBackupItemIds.Contains(dbi.Id)));

                // Saving here means the item queries in the remote branch below read the rows just
                // added.
                await this.Context.LocalConnection.SaveChangesAsync();
            }

            var taskExecutionContext = new DatabaseBackupTaskExecutionContext();

            if (databaseBackupTask.Generics?.ContainsKey("DatabaseBackupItemSynchronizationToken") == true)
            {
                // The token is stored as a JObject in Generics. A value of another type makes this
                // cast throw.
                var DatabaseBackupItemSynchronizationToken = ((JObject)databaseBackupTask.Generics["DatabaseBackupItemSynchronizationToken"]).ToObject<DatabaseBackupItemSynchronizationToken>();

                // Only stored items whose Id appears among the token's sync identities take part
                // in this run.
                taskExecutionContext.DatabaseBackupItems.AddRange(
                    this.Context.LocalConnection.DatabaseBackupItems.
                        Where(dbi => DatabaseBackupItemSynchronizationToken.DatabaseBackupItemSyncIdentities.Select(dbisi => dbisi.DatabaseBackupItemId).Contains(dbi.Id)).
                        ToList()
                );

                // In this branch, items with a non-default Status.Badge also stay in
                // DatabaseBackupItems, unlike the other branch, which removes retry items.
                taskExecutionContext.DatabaseBackupItemsToRetry.AddRange(
                    taskExecutionContext.DatabaseBackupItems.Where(dbi => dbi.Status.Badge != default)
                );
            }
            else
            {
                var dbbt = databaseBackupTask;

                // Picks the latest earlier task with status type 23, ordered by InitiationTime and
                // limited to tasks started before the current one.
                var mostRecentSuccessfulDbbt = this.Context.LocalConnection.DatabaseBackupTasks.
                    Where(x => x.StatusTypeId == 23 && x.InitiationTime < dbbt.InitiationTime).
                    OrderByDescending(x => x.InitiationTime).
                    FirstOrDefault();

                // An item qualifies when it belongs to one of this task's profiles and is linked
                // to that earlier task. The link is matched through the navigation property when
                // it is loaded, otherwise through the foreign key id.
                taskExecutionContext.DatabaseBackupItems.AddRange(
                    this.Context.LocalConnection.DatabaseBackupItems.Where(
                        dbi => databaseBackupTask.BackupProfiles.Contains(dbi.BackupProfile) &&
                            dbi.DatabaseBackupTaskDatabaseBackupItems.Any(
                                x => x.DatabaseBackupTask != null ?
                                    x.DatabaseBackupTask.Id == mostRecentSuccessfulDbbt.Id :
                                    x.DatabaseBackupTaskId == mostRecentSuccessfulDbbt.Id
                            )
                        ).ToList()
                );

                var executionStatusAll = new Dictionary<DatabaseBackupItem, KeyValuePair<DateTime, ExecutionStatus>>();

                // For each item, the key's date comes from the newest link row of the current
                // task, and the status is the item's own ExecutionStatus. With no such row,
                // FirstOrDefault gives a default pair whose status is the enum's default value.
                taskExecutionContext.DatabaseBackupItems.ForEach(
                    dbi => executionStatusAll.Add(
                        dbi,
                        this.Context.LocalConnection.DatabaseBackupTaskDatabaseBackupItems.
                            Where(x => (x.DatabaseBackupTask != null ? x.DatabaseBackupTask.Id : x.DatabaseBackupTaskId) == dbbt.Id).
                            OrderByDescending(x => x.InitiationTime).
                            Select(x => KeyValuePair.Create(x.InitiationTime, dbi.ExecutionStatus)).
                            FirstOrDefault()
                    )
                );

                // Items whose status is Failed go into the retry set. They are then removed
                // from DatabaseBackupItems, so each item sits in only one of the two collections.
                taskExecutionContext.DatabaseBackupItemsToRetry.AddRange(
                    executionStatusAll.
                        Where(kvp => kvp.Value.Value == ExecutionStatus.Failed).
                        Select(kvp => kvp.Key)
                );

                // Runs after the retry set is filled, so an item counted as Failed ends up only in
                // DatabaseBackupItemsToRetry.
                taskExecutionContext.DatabaseBackupItems.RemoveWhere(dbbi => taskExecutionContext.DatabaseBackupItemsToRetry.Contains(dbbi));
            }

            taskExecutionContext.TaskId = databaseBackupTask.Id;
            // Each nullable flag counts as false when it is null.
            taskExecutionContext.LocalBackupEnabled = databaseBackupTask.LocalBackupEnabled != null && (bool)databaseBackupTask.LocalBackupEnabled;
            taskExecutionContext.OptimizeVersionsEnabled = databaseBackupTask.OptimizeVersionsEnabled != null && (bool)databaseBackupTask.OptimizeVersionsEnabled;
            taskExecutionContext.NativeBackupEnabled = databaseBackupTask.NativeBackupEnabled != null && (bool)databaseBackupTask.NativeBackupEnabled;

            return taskExecutionContext;
        }

        /// <summary>
        /// Initializes versioning.
        /// </summary>
        private async Task<IDeferredVersionTask> InitializeVersioning(IEnumerable<DatabaseBackupItem> databasesToBackup, Action<DatabaseBackupItem> initializationErrorAction = null)
        {
            // Only items with backup enabled are considered. The list is materialized so the later
            // lookups scan a fixed snapshot.
            IList<DatabaseBackupItem> clone = databasesToBackup.Where(dbi => dbi.IsBackupEnabled).ToList();

            IDeferredVersionTask deferredVersionTask = null;

            var databaseBackupItemsWhereBackupFileIsNotNull = clone.Where(databaseBackupItem => databaseBackupItem.BackupFileId.HasValue).ToList();

            var backupFileIds = databaseBackupItemsWhereBackupFileIsNotNull.
                Select(databaseBackupItem => databaseBackupItem.BackupFileId.Value).
                ToList();

            // With no item tied to a backup file, no request is sent and null is returned.
            if (databaseBackupItemsWhereBackupFileIsNotNull.Count > 0)
            {
                var retrieveFileVersionsCommandDto = new RetrieveFileVersionsCommandDto
                {
                    BackupFileIdCollection = backupFileIds
                };

                var retrieveFileVersionsCommand = ApiCommand.Create(Commands.Retrieve, JObject.FromObject(retrieveFileVersionsCommandDto));

                var commandResult = await this.Transporter.Send(retrieveFileVersionsCommand);

                // Only versions with NativeVersionNumber 0 are kept. If none remain, the method
                // also returns null.
                var fileVersions = commandResult.Content.ToObject<IEnumerable<FileVersionInfo>>().
                    Where(item => item.NativeVersionNumber == 0).
                    ToList();

                if (fileVersions.Count > 0)
                {
                    var baseVersions = fileVersions.Where(item => item.IsBase).ToList();

                    deferredVersionTask = new DeferredVersionTask();

                    // Each group holds every kept server version of one backup file.
                    foreach (var backupItemGroup in fileVersions.GroupBy(item => item.FileId))
                    {
                        var backupItemList = backupItemGroup.ToList();

                        // SingleOrDefault throws if a file has more than one base version among
                        // the kept versions.
                        var baseVersion = baseVersions.SingleOrDefault(existingBase => existingBase.FileId == backupItemGroup.Key);

                        // Removes the handled group from fileVersions as each group is processed.
                        fileVersions.RemoveAll(item => backupItemList.Contains(item));

                        if (baseVersion != null)
                        {
                            var databaseBackupItem = clone.SingleOrDefault(dbi => dbi.BackupFileId == backupItemGroup.Key);

                            if (databaseBackupItem != null)
                            {
                                // For example, a local NumberOfVersions of 3 with server versions
                                // 1, 2 and 3 matches, so cleanup proceeds. If the server's highest
                                // were 4, the error branch runs instead.
                                if (databaseBackupItem.BackupFile.NumberOfVersions == backupItemList.Max(item => item.VersionNumber))
                                {
                                    // Attaching lets the context track the IsObsolete change so
                                    // the next SaveChangesAsync writes it.
                                    this.Context.LocalConnection.Attach(baseVersion);

                                    baseVersion.IsObsolete = true;

                                    // The local version whose Id equals the group's highest
                                    // version Id loses its most-recent mark. Single throws if it
                                    // is not among the local versions.
                                    databaseBackupItem.BackupFile.Versions.Single(fileVersionInfo => fileVersionInfo.Id == backupItemList.Max(item => item.Id)).IsMostRecent = false;
                                }
                                else
                                {
                                    var message =
                                        $@"
Number of created versions of the backup file is {databaseBackupItem.BackupFile.NumberOfVersions} but number of versions on the server is {backupItemList.Max(item => item.VersionNumber)}. This is an unrecoverable error, and it usually means and indicates that the 
                                        
1) database backup file got deleted from the server,
2) database backup file got corrupted on the server, or
3) remnants of the file on the server is not cleared.

If options 1 or 2 is the case, you should recreate the connection by recreating schedule for the corresponding database. That's all you can do.

If option 3 is the case, you should also consider the integrity of the file removal process, and verify that it's working as expected.
";


                                    var ex = new Exception(message);

                                    // The mismatch is reported through ErrorOccurred and the log,
                                    // and continue skips this file, so no cleanup operations are
                                    // queued for it.
                                    this.ErrorOccurred(ex, "Initialization");

                                    this.LogError(ex.Message);

                                    continue;
                                }
                            }
                            else
                            {
                                var message = "A proper corresponding backup file item cannot be found in the local database.";

                                var ex = new Exception(message);

                                // Same handling when no enabled local item owns this backup file:
                                // the error is reported and the file is skipped.
                                this.ErrorOccurred(ex, "Initialization");

                                this.LogError(ex.Message);

                                continue;
                            }

                            await this.Context.LocalConnection.SaveChangesAsync();

                            // Queued, not run here. Each operation captures this iteration's
                            // baseVersion and backupItemList and blocks on its Send.
                            deferredVersionTask.AddOperation(() =>
                            {
                                // The base version is sent with its Timestamp reset to default.
                                baseVersion.Timestamp = default;

                                this.Context.TransporterProgress.Reset();

                                this.Context.TransporterProgress.OperationCode = "Deleting previous file version";

                                var updateFileVersionTimestampCommand = ApiCommand.Create(Commands.Update, JObject.FromObject(baseVersion));

                                this.Transporter.Send(updateFileVersionTimestampCommand).Wait();

                                return Task.CompletedTask;
                            });

                            deferredVersionTask.AddOperation(() =>
                            {
                                this.Context.TransporterProgress.Reset();

                                // The delete covers every kept version Id in this file's group and
                                // passes the current optimization settings.
                                var deleteFileVersionsCommandDto = new DeleteFileVersionsCommandDto
                                {
                                    IdCollection = backupItemList.
                                        Select(item => item.Id).
                                        ToList(),

                                    OptimizationState = this.optimizationState,

                                    OptimizeVersions = this.optimizeVersions
                                };

                                var deleteFileVersionsCommand = ApiCommand.Create(Commands.Delete, JObject.FromObject(deleteFileVersionsCommandDto));

                                // The value returned by the delete request is added to the running
                                // RemotableVersionOperationCount.
                                this.Context.RemotableVersionOperationCount += this.Transporter.Send(deleteFileVersionsCommand, this.Context.TransporterProgress).Result;

                                return Task.CompletedTask;
                            });

                            await this.Context.LocalConnection.SaveChangesAsync();
                        }
                    }
                }
            }

            return deferredVersionTask;
        }
    }
}
