/*
 * Deletes USN database backup tasks in bulk and lists them from the local repositories.
 * DeleteTasksAsync checks each requested id and skips tasks that are missing, already deleted,
 * running or already being changed. For the rest it removes the task's backup items, unschedules
 * it and marks both task records as deleted, then reports the collected cloud ids to the API
 * client in one call. The shared _taskChangeList holds base task ids under change: deletion adds
 * and removes ids there, and GetDatabaseBackupTasksAsync reads it to show those tasks as locally
 * updating. GetOriginalPath finds a database's file directory from SQL instance information.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;
using DatabaseBackupTask = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.DatabaseBackupTask;
using AutoMapper;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using USNBackup;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public partial class USNTaskManager : TaskManagerBase
{
    /// <summary>
    /// Returns true whatever happens to each task. Skipped tasks and tasks whose unscheduling fails
    /// keep their status, and only tasks actually marked deleted add their CloudId to the bulk
    /// call.
    /// </summary>
    public virtual async Task<bool> DeleteTasksAsync(List<long> databaseBackupTaskIds)
    {
        List<long> cloudIds = new List<long>();
        foreach (var databaseBackupTaskId in databaseBackupTaskIds)
        {
            // Ids are matched on TaskId, the base task id. If an id appears twice and the first
            // pass deletes it, the second pass sees the Deleted status and skips it.
            Interoperability.Domains.DataAccess.Model.DatabaseBackupTask? databaseBackupTask =
                await _databaseBackupTaskRepository.FirstOrDefaultAsync(x => x.TaskId == databaseBackupTaskId);

            if (databaseBackupTask == null)
            {
                Logger.LogDebug("Database with Id {DatabaseBackupTaskId} not found",
                    databaseBackupTaskId);
                continue;
            }

            var taskBase = databaseBackupTask.Task;
            if (taskBase == null)
            {
                Logger.LogDebug("TaskBase not found with Id {DatabaseBackupTaskId}", databaseBackupTaskId);
                continue;
            }

            // if already deleted, do not process
            if (databaseBackupTask.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusDeleted.Id ||
                taskBase.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusDeleted.Id)
            {
                Logger.LogDebug("Task already deleted! Task Id: {Id}, Task Name: {Name}",
                    taskBase.Id, taskBase.Name);
                continue;
            }

            // if running, do not process
            if (taskBase.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusInProgress.Id)
            {
                Logger.LogWarning("Running task cannot be deleted! with name : {TaskName}",
                    databaseBackupTask.Task.Name);
                continue;
            }

            // List<long>.Find returns 0 when no element matches, so a non-zero result means this
            // base task id is already registered as being changed.
            if (_taskChangeList.Find(id => id == taskBase.Id) != 0)
            {
                Logger.LogDebug(
                    "Cannot delete while changing task! Task Id: {Id}, Task Name: {Name}",
                    taskBase.Id, taskBase.Name);
                continue;
            }

            Logger.LogInformation("Deleting task... Task Id: {Id}, Task Name: {Name}", taskBase.Id,
                taskBase.Name);

            try
            {
                // The id is registered before any work so that GetDatabaseBackupTasksAsync and
                // later checks see the task as changing. The finally block removes it on every
                // exit, including the continue after a failed unschedule and any exception.
                _taskChangeList.Add(taskBase.Id);

                // ToList inside the callback runs the lazy query before ScopeAsync returns. Items
                // are deleted before the schedule is removed, and these deletions are not undone
                // if unscheduling then fails.
                var databaseBackupItems = await _databaseBackupItemRepositoryFactory
                    .ScopeAsync(async repository =>
                     (await repository.QueryLazyAsync(x => x.DatabaseBackupTask.TaskId == databaseBackupTaskId)).ToList());

                foreach (var db in databaseBackupItems)
                {
                    await DeleteDatabaseBackupItemAsync(db);
                }

                var serviceResponse = await _taskSchedulingService.DeleteScheduledTaskAsync(
                    _taskSchedulingService.Context.MessageFactory.CreateServiceRequest(this, taskBase));

                // When unscheduling fails, the task is not marked deleted locally and its CloudId
                // is left out of the bulk delete, so the cloud service is not told about it.
                if (!serviceResponse.IsSuccessful)
                {
                    Logger.LogDebug("ScheduledTask not deleted. {Exception}", serviceResponse.Exception.ToString());
                    continue;
                }

                // The navigation is cleared so that only the id carries the new Deleted status
                // into the update.
                databaseBackupTask.StatusType = null;
                databaseBackupTask.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusDeleted.Id;
                // The object UpdateAsync returns replaces the local one, so the CloudId added
                // below comes from it.
                databaseBackupTask = await _databaseBackupTaskRepository.UpdateAsync(databaseBackupTask);

                taskBase.StatusType = null;
                taskBase.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusDeleted.Id;
                taskBase = await _taskBaseRepo.UpdateAsync(taskBase);

                cloudIds.Add(databaseBackupTask.CloudId);
            }
            finally
            {
                _taskChangeList.Remove(taskBase.Id);
            }
            
        }

        Logger.LogDebug("Deleteting bulk task called");
        // This runs even when cloudIds is empty, for example when every requested id was skipped.
        await _databaseBackupApiClient.DeleteBulkTaskAsync(cloudIds);
        return true;
    }

    public async Task<IEnumerable<DatabaseBackupTask>> GetCurrentRunningDatabaseBackupTasksAsync()
    {
        // Only USN tasks in progress are returned, with no locally updating overlay.
        return await _databaseBackupTaskRepositoryFactory.ScopeAsync(async repository =>
            (await repository.QueryLazyAsync(dbbt => dbbt.ServerTypeId == Context.Data.Lookup.DatabaseServerTypeMsSqlUSN.Id &&
            dbbt.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusInProgress.Id)).ToList());
    }

    /// <summary>
    ///     Gets database backup task list.
    /// </summary>
    /// <param name="isDeleted"> Return deleted tasks too. </param>
    /// <returns></returns>
    public async Task<IEnumerable<Interoperability.Domains.DataAccess.Model.DatabaseBackupTask>> GetDatabaseBackupTaskListAsync(
        bool isDeleted = false)
    {
        // When isDeleted is false, deleted USN tasks are excluded. When it is true, every USN task
        // is returned whatever its status.
        if (!isDeleted) //cancelled, paused, queued, inprogress, success, error
        {
            return await _databaseBackupTaskRepositoryFactory.ScopeAsync(async repository =>
                (await repository.QueryLazyAsync(std =>
                    std.ServerTypeId == Context.Data.Lookup.DatabaseServerTypeMsSqlUSN.Id &&
                    std.StatusTypeId != Context.Data.Lookup.DatabaseBackupStatusDeleted.Id)).ToList());
        }

        return await _databaseBackupTaskRepositoryFactory.ScopeAsync(async repository =>
            (await repository.QueryLazyAsync(std =>
                std.ServerTypeId == Context.Data.Lookup.DatabaseServerTypeMsSqlUSN.Id)).ToList());
    }

    public async Task<IEnumerable<Interoperability.Domains.DataAccess.Model.DatabaseBackupTask>> GetDatabaseBackupTasksAsync(bool isDeleted = false)
    {
        // Unlike GetDatabaseBackupTaskListAsync, the isDeleted branch calls GetAllAsync, which
        // applies no server type filter.
        var r = !isDeleted
            ? //cancelled, paused, queued, inprogress, success, error
            await _databaseBackupTaskRepositoryFactory.ScopeAsync(async repository =>
                (await repository.QueryLazyAsync(std =>
                    std.ServerTypeId == Context.Data.Lookup.DatabaseServerTypeMsSqlUSN.Id &&
                    std.StatusTypeId != Context.Data.Lookup.DatabaseBackupStatusDeleted.Id)).ToList())
            : await _databaseBackupTaskRepository.GetAllAsync();

        // Tasks being deleted or changed are shown with the LocalUpdating status. This changes
        // only the returned objects in memory and nothing is written back.
        foreach (var taskBaseId in _taskChangeList)
        {
            // The lookup matches on TaskId, the same base task id that DeleteTasksAsync puts into
            // the change list.
            var findTask = r.FirstOrDefault(x=>x.TaskId == taskBaseId);
            if(findTask != null)
            {
                findTask.StatusType = Context.Data.Lookup.DatabaseBackupStatusLocalUpdating;
                findTask.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusLocalUpdating.Id;
            }
        }

        return r;
    }

    private string GetOriginalPath(List<SQLInformation> databaseInformations,
        string dbName)
    {
        try
        {
            // The instance part is everything before the last separator, and the database part
            // starts one character after it. If dbName has no separator, LastIndexOf gives -1, the
            // range throws, and the catch returns "".
            var instanceName = dbName[..dbName.LastIndexOf(Utility.ServerDatabaseSeparator, StringComparison.Ordinal)];
            var databaseName =
                dbName[(dbName.LastIndexOf(Utility.ServerDatabaseSeparator, StringComparison.Ordinal) + 1)..];

            // Stored instance and database names are trimmed and compared ignoring case. The first
            // related file whose path contains "mdf" or "._MS" is taken as the database file.
            var paths = databaseInformations.FirstOrDefault(sqlInformation =>
                    sqlInformation.InstanceName.Trim().Equals(instanceName, StringComparison.OrdinalIgnoreCase) &&
                    sqlInformation.DatabaseName.Trim()
                        .Equals(databaseName, StringComparison.OrdinalIgnoreCase))
                ?.RelatedFiles.FirstOrDefault(op =>
                    op.Contains("mdf", StringComparison.InvariantCultureIgnoreCase) ||
                    op.Contains("._MS", StringComparison.InvariantCultureIgnoreCase));

            // If no entry or no matching file is found, the result is "". Otherwise it is the
            // directory that holds the file.
            return !string.IsNullOrEmpty(paths) ? Path.GetDirectoryName(paths) : "";
        }
        catch (Exception)
        {
            return "";
        }
    }
}
