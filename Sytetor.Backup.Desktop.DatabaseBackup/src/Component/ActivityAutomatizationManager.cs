/*
 * Synchronises database backup task configurations with the backup service. For each config it
 * tests the connection and reads the server's database list, then updates the stored task when the
 * config has a positive Id or creates a new task otherwise, writing the resulting Id back onto the
 * config. A separate pass starts the task scheduling service and deletes every listed task whose
 * Id no config carries. Every service call sends a request built by the context's message factory
 * and checks the response with a ThrowIf helper, with AutoMapper converting between DTOs and
 * service models. The server database list is cached in two fields shared by all calls, keyed on
 * the connection object's reference.
 */
using AutoMapper;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Automatization;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;


#pragma warning disable 1591

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
	public class ActivityAutomatizationManager :
		ComponentBase<IDatabaseBackupContext>
			, IActivityAutomatizationManager
	{
		private readonly IDatabaseBackupService _databaseBackupService;
		private readonly ILogger _logger;
		private readonly ITaskSchedulingService _taskSchedulingService;
		private readonly IMapper _mapper;
		/// <summary>
		/// Cached server database list; filled by GetDatabaseList and read again by SetAllDatabase.
		/// </summary>
		private List<DatabaseBackupItemInfo> _databaseList = new List<DatabaseBackupItemInfo>();
		/// <summary>
		/// The connection object whose list is in _databaseList, compared by reference rather than
		/// by value.
		/// </summary>
		private AutomatizationDatabaseConnectionInfoDto _databaseListConnection;
		public ActivityAutomatizationManager(ILifetimeScope lifetimeScope,
			IDatabaseBackupService databaseBackupService,
			ILogger<ActivityAutomatizationManager> logger,
			ITaskSchedulingService taskSchedulingService,
			IMapper mapper) : base(lifetimeScope)
		{
			_databaseBackupService = databaseBackupService;
			_logger = logger;
			_taskSchedulingService = taskSchedulingService;
			_mapper = mapper;
		}

		/// <summary>
		/// Processes configs in list order and mutates them, setting Id and possibly
		/// DatabasesToBackup; a failed connection skips only that config, but any exception is
		/// logged and rethrown, so later configs are never processed.
		/// </summary>
		public async Task AutomatizateDatabaseBackupTasks(List<DatabaseTaskConfig> tasks)
		{
			foreach (var task in tasks)
			{
				List<AutomatizationDatabaseBackupItemSummaryDto> newDbList = new List<AutomatizationDatabaseBackupItemSummaryDto>();
				try
				{
					// CheckDbConnectionAsync returns false instead of throwing, so a bad
					// connection only skips this config.
					if (!await CheckDbConnectionAsync(task.DatabaseConnectionInfo))
					{
						_logger.LogError($"Task database connection error.  task-name : {task.TaskName}");
						continue;
					}

					var databaseList = await GetDatabaseList(task.DatabaseConnectionInfo);

					// A positive Id means the task already exists in the service; zero or negative
					// creates a new one.
					if (task.Id > 0)
					{
						var backupTaskItem = await GetDatabaseBackupTaskAsync(task.Id);
						if (backupTaskItem != null)
						{
							// Any entry that trims to "*" selects every server database, and the
							// config's list is then collapsed to just "*", whatever other names it
							// held.
							if (task.DatabasesToBackup.Where(item => item.Trim() == "*").Any())
							{
								backupTaskItem.DatabasesToBackup = SetAllDatabase(task);
								task.DatabasesToBackup = new[] { "*" };
							}
							else
							{
								// Names are matched trimmed and case-insensitively against the
								// server list; a name also on the stored task reuses that item and
								// its DatabaseId, a new one gets DatabaseId 0, and names missing
								// from the server are dropped silently. Example: config ["Sales ",
								// "hr"], server Sales, HR, Log, stored Sales with DatabaseId 7
								// gives [stored Sales (7), new HR (0)]. A name listed twice is
								// added twice.
								task.DatabasesToBackup.ForEach(taskdb =>
								{
									databaseList.ForEach(db =>
									{
										if (taskdb.Trim().ToLower() == db.DatabaseName.Trim().ToLower())
										{
											var newDbItem = backupTaskItem.DatabasesToBackup.Where(x => x.DatabaseName.Trim().ToLower() == db.DatabaseName.Trim().ToLower()).FirstOrDefault();
											if (newDbItem != null)
											{
												newDbList.Add(newDbItem);
											}
											else
											{
												newDbList.Add(new AutomatizationDatabaseBackupItemSummaryDto()
												{
													DatabaseBackupTaskId = task.Id,
													DatabaseId = 0,
													DatabaseName = db.DatabaseName
												});
											}
										}
									});
								});
								backupTaskItem.DatabasesToBackup = newDbList;
							}

							// Only the database list and schedule come from the config; the stored
							// task's name, description, temp directory and connection are sent
							// back unchanged.
							backupTaskItem.ScheduleInfo = task.ScheduleInfo;
							var result = await UpdateDatabaseBackupTaskAsync(backupTaskItem);
							if (result != null)
							{
								task.Id = result.Id;
								_logger.LogInformation("Update Database backup task success! id:{Id}, name:{TaskName}", task.Id, task.TaskName);
							}
							else
							{
								_logger.LogError($"Update database backup item error. task-name : {task.TaskName}");
								// Caught by the outer handler, logged a second time and rethrown,
								// which stops the loop.
								throw new Exception($"Update database backup item error. task-name : {task.TaskName}");
							}
						}
						else
						{
							// A task missing from the service is only logged; the config keeps its
							// Id and nothing is created for it.
							_logger.LogError($"Task could not found. id:{task.Id}, name:{task.TaskName}");
						}
					}
					else
					{
						var databaseBackupTask = new AutomatizationDatabaseBackupTaskDto();
						databaseBackupTask.Id = task.Id;
						databaseBackupTask.TaskName = task.TaskName;
						databaseBackupTask.TaskDescription = task.TaskDescription;
						databaseBackupTask.BackupTempDirectory = task.BackupTempDirectory;
						databaseBackupTask.ScheduleInfo = task.ScheduleInfo;
						databaseBackupTask.DatabaseConnectionInfo = _mapper.Map<AutomatizationDatabaseConnectionInfoDto>(task.DatabaseConnectionInfo);
						// Created tasks always have scheduling enabled, whatever the config says.
						databaseBackupTask.TaskSchedulingEnabled = true;

						if (task.DatabasesToBackup.Where(item => item.Trim() == "*").Any())
						{
							databaseBackupTask.DatabasesToBackup = SetAllDatabase(task);
							task.DatabasesToBackup = new[] { "*" };
						}
						else
						{
							task.DatabasesToBackup.ForEach(dbItem =>
							{
								// Unlike the update branch, this match is exact and case-sensitive
								// with no trimming: "sales" does not match server "Sales" and is
								// logged and skipped.
								if (databaseList.Where(db => db.DatabaseName == dbItem).Any())
								{
									newDbList.Add(new AutomatizationDatabaseBackupItemSummaryDto()
									{
										DatabaseBackupTaskId = 0,
										DatabaseId = 0,
										DatabaseName = dbItem
									});
								}
								else
								{
									_logger.LogError($"Database could not found. id:{task.Id}, name:{task.TaskName} , dbname : {dbItem}");
								}
							});

							databaseBackupTask.DatabasesToBackup = newDbList;
						}

						var backupTaskItem = await CreateDatabaseBackupTask(databaseBackupTask);
						if (backupTaskItem != null)
						{

							task.Id = backupTaskItem.Id;
							_logger.LogInformation("Create Database backup task success! id:{Id}, name:{TaskName}", task.Id, task.TaskName);
						}
						else
						{
							// A null result is only logged; the config's Id stays unchanged and
							// the loop continues.
							_logger.LogError($"Create database backup item error. task-name : {{DatabaseBackupTaskName}}", task.TaskName);
						}
					}
				}
				catch (Exception ex)
				{
					_logger.LogError(ex, $"Create database backup task error. task-name : {{DatabaseBackupTaskName}}", task.TaskName);
					throw;
				}
			}
		}
		/// <summary>
		/// Starts the task scheduling service before any deletion. A stored task is deleted when no
		/// config has the same Id, so passing the same list after AutomatizateDatabaseBackupTasks
		/// keeps the tasks it just created, since their new Ids were written back.
		/// </summary>
		public async Task CheckDeletedDatabaseBackupTaskAsync(List<DatabaseTaskConfig> tasks)
		{
			await _taskSchedulingService.StartAsync(_taskSchedulingService.Context.MessageFactory.CreateServiceRequest(this));

			var backupTaskList = await GetDatabaseBackupTaskListAsync(false);
			if (backupTaskList != null)
			{
				// Example: stored Ids 1, 2, 3 and config Ids 1, 3, 0 select only task 2; a config
				// with Id 0 never matches a stored task.
				var x = backupTaskList.Where(task => !tasks.Any(t => t.Id == task.Id)).ToList();
				_logger.LogInformation("{Count} deleted task found", x.Count);
				foreach (var task in x)
				{
					try
					{
						var result = await DeleteDatabaseBackupTaskAsync(task.Id);
						if (result)
							_logger.LogInformation("Database task deleted operation success.  TaskId : {Id}, name: {DatabaseBackupTaskName}", task.Id, task.TaskName);
						else
							_logger.LogError("Database Task delete error.");
					}
					catch (Exception ex)
					{
						// The first failed delete is rethrown, leaving the remaining tasks
						// undeleted.
						_logger.LogError(ex, " Database task delete operation error. TaskId : {Id}, name: {DatabaseBackupTaskName!}", task.Id, task.TaskName);
						throw;
					}
				}
			}
			else
			{
				_logger.LogError(" GetDatabaseBackupTaskListAsync error.");
			}
		}

		/// <summary>
		/// Returns true only when the response is successful and its data is true.
		/// </summary>
		private async Task<bool> DeleteDatabaseBackupTaskAsync(long databaseBackupTaskId)
		{
			var request = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, databaseBackupTaskId);
			var response = await _databaseBackupService.DeleteDatabaseBackupTaskAsync(request);
			response.ThrowIfFailedOrNot(true, $"Couldn't delete database backup task!");

			return response.IsSuccessful && response.Data;
		}
		/// <summary>
		/// The isDeleted flag is passed through to the service as the request payload.
		/// </summary>
		private async Task<IEnumerable<DatabaseBackupTaskSummaryInfo>> GetDatabaseBackupTaskListAsync(bool isDeleted = false)
		{
			var request = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, isDeleted);
			var response = await _databaseBackupService.GetDatabaseBackupTaskListAsync(request);
			response.ThrowIfFailed("Couldn't get database backup task list!");

			return response.Data;
		}

		/// <summary>
		/// Any exception, including one from mapping the connection, is logged and reported as
		/// false, so callers see a plain failure.
		/// </summary>
		public async Task<bool> CheckDbConnectionAsync(AutomatizationDatabaseConnectionInfoDto connection)
		{
			try
			{
				var connectionInfo = _mapper.Map<DatabaseConnectionInfo>(connection);

				var request = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, connectionInfo);
				var response = await _databaseBackupService.TestDatabaseConnectionAsync(request);
				response.ThrowIfFailedOrNot(true, $"Couldn't connect to database!");

				return response.Data;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Database connection error.");
				return false;
			}
		}

		public async Task<List<DatabaseBackupItemInfo>> GetDatabaseList(AutomatizationDatabaseConnectionInfoDto databaseConnectionInfo)
		{
			// The database list is cached for the last connection object read, so a call with a
			// different connection reads the list again; an empty result is refetched each time.
			if (!_databaseList.Any() || !ReferenceEquals(_databaseListConnection, databaseConnectionInfo))
			{
				// The connection is recorded before the read, so the cache key changes even if the
				// read then throws.
				_databaseListConnection = databaseConnectionInfo;
				var connectionInfo = _mapper.Map<DatabaseConnectionInfo>(databaseConnectionInfo);
				var request = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, connectionInfo);
				var response = await _databaseBackupService.ReadDatabaseListAsync(request);
				response.ThrowIfFailed($"Couldn't read the database list from the server!");

				// Materialised as a List so callers can use ForEach on it.
				_databaseList = response.Data.ToList();
			}

			return _databaseList;
		}

		/// <summary>
		/// The service model is mapped into the automatization DTO so it can be edited and sent
		/// back through UpdateDatabaseBackupTaskAsync.
		/// </summary>
		public async Task<AutomatizationDatabaseBackupTaskDto> GetDatabaseBackupTaskAsync(long databaseBackupTaskId)
		{
			var request = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, databaseBackupTaskId);
			var response = await _databaseBackupService.GetDatabaseBackupTaskAsync(request);
			response.ThrowIfFailed("Couldn't get database backup task!");

			return _mapper.Map<AutomatizationDatabaseBackupTaskDto>(response.Data);
		}
		/// <summary>
		/// Builds one item per server database, carrying the server's database Id and the config's
		/// task Id (zero or less for a task not yet created).
		/// </summary>
		public IEnumerable<AutomatizationDatabaseBackupItemSummaryDto> SetAllDatabase(DatabaseTaskConfig task)
		{
			var newDbList = new List<AutomatizationDatabaseBackupItemSummaryDto>();
			// Blocks on the async read with .Result; when the list for this same connection object
			// is cached and non-empty, no new read is made.
			GetDatabaseList(task.DatabaseConnectionInfo).Result.ForEach(item =>
			{
				{
					newDbList.Add(new AutomatizationDatabaseBackupItemSummaryDto()
					{
						DatabaseBackupTaskId = task.Id,
						DatabaseId = item.Id,
						DatabaseName = item.DatabaseName
					});
				}
			});
			return newDbList;
		}
		/// <summary>
		/// The DTO is mapped to create-request data, and the response is mapped back so the caller
		/// can read the new task's Id.
		/// </summary>
		public async Task<AutomatizationDatabaseBackupTaskDto> CreateDatabaseBackupTask(AutomatizationDatabaseBackupTaskDto databaseBackupTask)
		{
			var databaseBackupTaskData = _mapper.Map<DatabaseBackupTaskCreateRequestData>(databaseBackupTask);

			var request = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, databaseBackupTaskData);
			var response = await _databaseBackupService.CreateDatabaseBackupTaskAsync(request);
			response.ThrowIfFailedOrNull($"Invalid response!");

			return _mapper.Map<AutomatizationDatabaseBackupTaskDto>(response.Data);
		}

		/// <summary>
		/// Works like CreateDatabaseBackupTask but sends update-request data, so the DTO must carry
		/// the existing task's Id.
		/// </summary>
		public async Task<AutomatizationDatabaseBackupTaskDto> UpdateDatabaseBackupTaskAsync(AutomatizationDatabaseBackupTaskDto databaseBackupTask)
		{
			var databaseBackupTaskData = _mapper.Map<DatabaseBackupTaskUpdateRequestData>(databaseBackupTask);

			var request = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, databaseBackupTaskData);
			var response = await _databaseBackupService.UpdateDatabaseBackupTaskAsync(request);
			response.ThrowIfFailedOrNull($"Invalid response!");

			return _mapper.Map<AutomatizationDatabaseBackupTaskDto>(response.Data);
		}


	}

}

#pragma warning restore 1591
