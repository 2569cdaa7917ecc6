/*
 * Deletes a database backup task locally and lists a task's backup items page by page. Deletion
 * loads the task record and its base task, and refuses tasks that are already deleted, running or
 * in the shared change list. It then registers the id in that list, deletes the task's items in
 * bulk and marks both records deleted. Finally it removes the scheduled task and the cloud-side
 * task. The listing loads every item of a task into memory, applies the destination and status
 * filters that are nonzero, and slices out one page.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Constants;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Constants;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public partial class TaskManager : TaskManagerBase, ITaskManager
{

	/// <summary>
	/// Returns false only for a running task; every other refusal or failure throws instead.
	/// </summary>
	async Task<bool> DeleteDatabaseBackupTaskLocalAsync(long taskId)
	{
		DatabaseBackupTask? databaseBackupTask = await _databaseBackupTaskRepository.FirstOrDefaultAsync(x => x.TaskId == taskId);

		if (databaseBackupTask is null)
		{
			throw Context.MessageFactory.CreateComponentException(this, "DatabaseBackupTask not found.");
		}

		TaskBase? taskBase = databaseBackupTask.Task;

		if (taskBase is null)
		{
			throw Context.MessageFactory.CreateComponentException(this, "TaskBase not found.");
		}

		// Either record carrying the deleted status is enough to refuse, so a half-deleted pair is
		// not processed again.
		if (databaseBackupTask.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusDeleted.Id || taskBase.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusDeleted.Id)
		{
			throw Context.MessageFactory.CreateComponentException(this, $"Task already deleted! Task Id: {taskBase.Id}, Task Name: {taskBase.Name}");
		}

		if (taskBase.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusInProgress.Id)
		{
			Logger.LogWarning($"Running task cannot be deleted!");
			return false;
		}

		// Find returns 0 when no entry matches, so a nonzero result means another change is in
		// progress for this task id.
		if (_taskChangeList.Find(x => x == taskBase.Id) != 0)
		{
			throw Context.MessageFactory.CreateComponentException(this, $"Cannot delete while changing task! Task Id: {taskBase.Id}, Task Name: {taskBase.Name}");
		}

		Logger.LogInformation("Deleting task... Task Id: {Id}, Task Name: {Name}", taskBase.Id, taskBase.Name);

		try
		{
			// The id is added inside the try so the finally block always removes it, even when a
			// later step throws.
			_taskChangeList.Add(taskBase.Id);

			IEnumerable<DatabaseBackupItem> databaseBackupItems = await _databaseBackupItemRepositoryFactory.ScopeAsync(x => x.FindAsync(x => x.TaskId == taskId));

			// Items are deleted before the task itself is marked deleted.
			await DeleteDatabaseBackupItemsLocalBulkAsync(databaseBackupItems);

			// The loaded status object is cleared before the new status id is set.
			databaseBackupTask.StatusType = null;
			databaseBackupTask.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusDeleted.Id;
			databaseBackupTask = await _databaseBackupTaskRepository.UpdateAsync(databaseBackupTask);

			taskBase.StatusType = null;
			taskBase.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusDeleted.Id;
			taskBase = await _taskBaseRepository.UpdateAsync(taskBase);

			IServiceResponse<bool> result = await _taskSchedulingService.DeleteScheduledTaskAsync(_taskSchedulingService.Context.MessageFactory.CreateServiceRequest(this, taskBase));

			// If this throws, both records are already stored as deleted and the cloud deletion
			// below is not attempted.
			if (!result.IsSuccessful)
			{
				throw Context.MessageFactory.CreateComponentException(this, "ScheduledTask not deleted.", result.Exception);
			}

			await _databaseBackupApiClient.DeleteBulkTaskAsync(taskBase.CloudId);

			return true;
		}
		finally
		{
			_taskChangeList.Remove(taskBase.Id);
		}
	}

	public async Task<PaginationResponse<DatabaseBackupItemInfo>> GetDatabaseBackupItemInfos(DatabaseBackupItemRequest request)
	{
		List<DatabaseBackupItem> databaseBackupItems = (await _databaseBackupItemRepositoryFactory.ScopeAsync(x => x.FindAsync(x => x.TaskId == request.TaskId))).ToList();

		// A filter value of 0 means no filtering on that field, so both, either or neither filter
		// may apply.
		if (request.DestinationTypeId != 0 && request.StatusTypeId != 0)
		{
			databaseBackupItems = databaseBackupItems.Where(x => x.DestinationTypeId == request.DestinationTypeId && x.StatusTypeId == request.StatusTypeId).ToList();
		}
		else if (request.DestinationTypeId != 0)
		{
			databaseBackupItems = databaseBackupItems.Where(x => x.DestinationTypeId == request.DestinationTypeId).ToList();
		}
		else if (request.StatusTypeId != 0)
		{
			databaseBackupItems = databaseBackupItems.Where(x => x.StatusTypeId == request.StatusTypeId).ToList();
		}

		// Page is zero-based: with Page 2 and Size 10, the first 20 filtered items are skipped and
		// items 21 to 30 are returned.
		IEnumerable<DatabaseBackupItem> items = databaseBackupItems.Skip(request.Page * request.Size).Take(request.Size);

		// This count covers the task id together with the destination and status filters.
		int totalCount = databaseBackupItems.Count;

		List<DatabaseBackupItemInfo> databaseBackupItemInfos = new();

		foreach (DatabaseBackupItem item in items)
		{
			databaseBackupItemInfos.Add(new(item));
		}

		return new PaginationResponse<DatabaseBackupItemInfo>(request.Page, request.Size, totalCount, databaseBackupItemInfos);
	}
}
