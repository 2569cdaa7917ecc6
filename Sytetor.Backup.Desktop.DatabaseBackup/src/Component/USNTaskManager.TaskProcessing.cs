/*
 * Drives the work of a database backup task against the shared task store. Tasks are read with
 * GetTaskByIdAsync and saved back through parentManager.UpdateTaskAsync, with AutoMapper copying
 * request data onto stored entities. The long-running steps go through
 * parentManager.ExecuteTaskJob as callbacks, which report progress through the task's
 * PercentageCompleted and ProcessingFile. In both job callbacks a cancellation is rethrown without
 * logging, while any other error is logged and then rethrown.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.ScheduledTask;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Metadata;
using Newtonsoft.Json;
using System.Threading;
using System.Data;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class USNTaskManager : TaskManagerBase, ITaskManager
    {
        /// <summary>
        /// Finds every backup log still in Created status and closes each one as Cancelled against
        /// the task it belongs to. The result is always true.
        /// </summary>
        public async Task<bool> StopAllOngoingTasksAsync()
        {
            using (var context = db.DatabaseContextFactory.CreateDbContext())
            {
                var logs = await context.BackupTaskLogs.Where(q => q.Status == (int)RecordStatus.Created).ToListAsync();

                foreach (var log in logs)
                {
                     
                    var task = await GetTaskByIdAsync(log.TaskId);

                    await CloseBackupTaskLogAsync(task, ExecutionStatus.Cancelled);

                }
            }

            return true;
        }
        /// <summary>
        /// Merges the request's backup items into a copy of the stored list, matching them by Id. A
        /// matching item is updated in place, an unmatched one is mapped as a new Created item, and
        /// stored items missing from the request are kept. The result is null when the task is not
        /// a DatabaseBackupTask.
        /// </summary>
        public async Task<TaskBase> UpdateDatabaseBackupTaskAsync(DatabaseBackupTaskUpdateRequestData taskData)
        {
            var task = await GetTaskByIdAsync(taskData.Id);

            if (task is DatabaseBackupTask databaseTask)
            {
                List<DatabaseBackupItem> backupItems = new List<DatabaseBackupItem>();
                backupItems.AddRange(databaseTask.BackupItems);
                foreach (var itemData in taskData.BackupItems)
                {
                    var item = backupItems.FirstOrDefault(q => q.Id == itemData.Id);
                    if (item == null)
                    {
                        item = Mapper.Map<DatabaseBackupItem>(itemData);
                        item.Status = (int)RecordStatus.Created;
                        backupItems.Add(item);
                        continue;
                    }
                    Mapper.Map(itemData, item);
                }

                // The merged list is assigned after the task-level map, so it is the list that
                // gets saved, whatever that map did to BackupItems.
                Mapper.Map(taskData, databaseTask);
                databaseTask.BackupItems = backupItems;
                return await parentManager.UpdateTaskAsync(taskData.Id, databaseTask);

            }
            return null;
        }

        public async Task<TaskBase> SyncFileTaskAsync(DatabaseBackupTask databaseTask, CancellationToken cancellationToken)
        {

            // With no items to scan, the task is marked Completed and saved straight away, without
            // running a job.
            if (databaseTask.BackupItems == null || databaseTask.BackupItems.Count <= 0)
            {
                databaseTask.Status = (int)TaskStatus.Completed;
                return await this.parentManager.UpdateTaskAsync(databaseTask.Id, databaseTask, cancellationToken);
            }

            TaskBaseInfo task = Mapper.Map<TaskBaseInfo>(databaseTask);


            // New records are only gathered here while the job runs. They join
            // databaseTask.BackupItems after the job returns.
            IEnumerable<DatabaseBackupItem> ItemsCreated = new List<DatabaseBackupItem>();
            Exception exception = null;
            await parentManager.ExecuteTaskJob(databaseTask.Id, cancellationToken, null, exception, async (task, exception) =>
            {
                // Only non-File services are scanned from their source. When every item is a File
                // service, the job returns without doing anything.
                var services = task.BackupItems.Where(q => (DatabaseServices)q.DatabaseServiceId != DatabaseServices.File).ToList();
                if (services.Count <= 0)
                {
                    return ;
                }
                List<DatabaseBackupItem> loadedItems = new List<DatabaseBackupItem>();
                foreach (var service in services)
                {
                    try
                    {
                        var items = await this.LoadItemsFromSource(task, service, cancellationToken);

                        // Items are visited from the highest Weight down, and ProcessingFile is
                        // set before the folder check, so folders also show as the current file.
                        foreach (var item in items.OrderByDescending(q=>q.Weight))
                        {
                            task.ProcessingFile = item;
                            if (item.FileType == Sytetor.Backup.Desktop.Interoperability.Models.FileType.Folder)
                            {
                                continue;
                            }
                            // An existing record is found by Equals, not by Id, and is updated in
                            // place inside databaseTask.BackupItems.
                            var databaseItem = databaseTask.BackupItems.FirstOrDefault(q => q.Equals(item));
                            if (databaseItem == null)
                            {
                                databaseItem = item.Clone<DatabaseBackupItem>();
                                databaseItem.BackupTaskId = task.Id;
                                databaseItem.CreatedOn = DateTime.Now;
                                databaseItem.Status = (int)RecordStatus.Created;
                                databaseItem.Guid = Guid.NewGuid().ToString();
                                // Guid.Parse throws FormatException if the task's Guid is not a
                                // valid GUID string. That exception is logged and rethrown by the
                                // handler below.
                                databaseItem.TaskMasterId = Guid.Parse(task.Guid);
                                ItemsCreated = ItemsCreated.Append(databaseItem);
                            }

                            if (item.IsEmptyContent)
                            {
                                databaseItem.IsEmptyContent = true;
                            }
                            else
                            {
                                databaseItem.IsEmptyContent = false;
                            }
                            // IsForcedSaved can only be switched on here. An item that is no
                            // longer forced keeps its earlier true value.
                            if (item.IsForcedSaved)
                            {
                                databaseItem.IsForcedSaved = true;
                            }
                            databaseItem.Weight = item.Weight;
                            task.PercentageCompleted = Convert.ToInt64(Convert.ToDouble(loadedItems.Count) / Convert.ToDouble(items.Count()) * 100);
                        }

                    }
                    catch (OperationCanceledException ex)
                    {
                      throw;
                    }
                    catch (Exception ex)
                    {
                        Log.LogError(ex);

                        throw;
                    }
                }

            });
            if (ItemsCreated.Any())
            {
                // Union drops any created item that Equals one already in the list, so a source
                // item seen twice is stored once.
                databaseTask.BackupItems = databaseTask.BackupItems.Union(ItemsCreated).ToList();
            }
            databaseTask.Status = (int)TaskStatus.Completed;
            return await this.parentManager.UpdateTaskAsync(databaseTask.Id, databaseTask, cancellationToken);


        }

        /// <summary>
        /// Completes every backup item that has neither DatabaseName nor Name set, one at a time
        /// through the given process. The result is always true once the job call returns.
        /// </summary>
        public async Task<bool> ProcessInitialTaskAsync(DatabaseBackupTask databaseTask, IDatabaseBackupProcess databaseBackupProcess, CancellationToken cancellationToken = default)
        {

            await parentManager.ExecuteTaskJob(databaseTask.Id, cancellationToken, async (task) =>
            {
                await Task.CompletedTask;
                return false;
            }, null , async (task, exception) =>
            {
                try
                {
                    // This filter reads databaseTask, not the job's task parameter, so it works on
                    // the items of the entity the caller passed in.
                    var notCreatedBackupItems = databaseTask.BackupItems.Where(q => q.DatabaseName == null && q.Name == null).ToList();

                    if (notCreatedBackupItems == null || notCreatedBackupItems.Count <= 0)
                    {
                        return ;
                    }

                    List<DatabaseBackupItem> loadedItems = new List<DatabaseBackupItem>();
                    foreach (var item in notCreatedBackupItems)
                    {
                        // The same process instance is reused for each item. It is pointed at the
                        // current item and registered on parentManager before CompleteAsync is
                        // awaited.
                        databaseBackupProcess.BackupItem = item;
                        this.parentManager.BackupProcess = databaseBackupProcess;
                        await databaseBackupProcess.CompleteAsync();
                        loadedItems.Add(item);
                        // Convert.ToInt64 rounds to the nearest whole number. With 3 items this
                        // gives 33 (33.33), then 67 (66.67), then 100.
                        task.PercentageCompleted = Convert.ToInt64(Convert.ToDouble(loadedItems.Count) / Convert.ToDouble(notCreatedBackupItems.Count) * 100);
                    }
                }
                catch (OperationCanceledException ex)
                {
                    // Cancellation passes through without being logged, so stopping a job does not
                    // show up as an error.
                    throw;
                }
                catch (Exception ex)
                {
                    Log.LogError(ex);

                    throw;
                }
            });
            return true;
        }

    }
}
