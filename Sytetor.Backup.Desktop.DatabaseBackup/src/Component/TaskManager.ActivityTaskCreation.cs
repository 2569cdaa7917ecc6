/*
 * Creates database backup tasks and reads them back for editing. When no task shell manager is
 * available, the task and its items are written through a repository transaction and the master
 * task is enqueued. Otherwise a task-add command is sent to the shell, and the row whose id the
 * shell returns is loaded. The class also ties a task's pause, resume and terminate signals to
 * plugin subscriptions, lists backup items and histories, and records TaskToDatabase entries.
 * Tasks, items and the mapped edit info are linked through DatabaseBackupTask.Id and the
 * MasterTask value.
 */
using EFCore.BulkExtensions;
using Sytetor.Backup.Desktop.Activity;
using Sytetor.Backup.Desktop.ChangeLog;
using Sytetor.Backup.Desktop.Crypto;
using Sytetor.Backup.Desktop.DatabaseBackup.Core;
using Sytetor.Backup.Desktop.DatabaseBackup.History;
using Sytetor.Backup.Desktop.DatabaseBackup.Report;
using Sytetor.Backup.Desktop.Environments.Shell.Task;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Queue;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Backup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.ScheduledTask;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.RequestRespond;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.ProgressReporter;
using Sytetor.Backup.Desktop.Interoperability.Domains.Queue.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Queue.Property;
using Sytetor.Backup.Desktop.Interoperability.Environments.Shell.Task;
using Sytetor.Backup.Desktop.Interoperability.Helpers;
using Sytetor.Backup.Desktop.Interoperability.Interfaces.Activity;
using Sytetor.Backup.Desktop.Interoperability.Interfaces.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Scopes;
using NetTools;
using Newtonsoft.Json;


namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public partial class TaskManager : TaskManagerBase, ITaskManager
{
    /// <summary>
    /// Supplies the domain location that CreateTask passes to EnqueueMasterTask after a task is
    /// added through the repository.
    /// </summary>
    private BackupServer? BackupServer { get; set; }
    private IBackupHistory? _backupHistory { get; set; }
    private IActivityRecord? _scopedJournal { get; set; }

    private BackupRestoreTransferDataRequest? BackupRestoreTransferDataRequest { get; set; } = null;
    List<string> Files { get; set; } = new();

    private BackupTransferOption? BackupTransferOptions { get; set; } = null;

    private class AppLogInfo
    {
        public string AppName { get; set; }
        public string AppRawLogPath { get; set; }
        public string AppLogType { get; set; }
    }

    /// <summary>
    /// Returns the created task, or null when the shell call fails, returns an id of zero or less,
    /// or finds no matching row.
    /// </summary>
    public async Task<TaskBase?> CreateTask(DatabaseBackupTaskCreateRequestData taskData)
    {
        TaskBase? taskBase = null;
        ITaskShellManager? shell = _context.GetTaskShellManager();
        if (shell == null)
        {
            // The task row is added first so its generated Id can be given to each backup item
            // added in the same transaction.
            var result = await Repository.ExecuteTran(async work =>
            {
                var task = await work.Repository.AddAsync(new DatabaseBackupTask()
                {
                    TaskType = taskData.TaskType,
                    MasterTask = taskData.MasterTask,
                    TaskName = taskData.TaskName,
                    ReportContent = taskData.ReportContent,
                    Description = taskData.Description,
                    SharingUsers = taskData.SharingUsers,
                    NotificationUsers = taskData.NotificationUsers,
                    IsPausedManually = taskData.IsPausedManually
                });
                foreach (var item in taskData.BackupItems)
                {
                    var databaseBackupItem = item.MapTo<DatabaseBackupItem>();
                    // A stub task carrying only the new Id links the item to the row just added by
                    // key.
                    databaseBackupItem.DatabaseBackupTask = new DatabaseBackupTask
                    {
                        Id = task.Id
                    };
                    // The comparison is ordinal and case-sensitive. An item with SourceType
                    // "SQLSERVER" and an empty SourceBackupType is stored as "Full", while
                    // "SqlServer" keeps its empty value.
                    if (string.Equals(databaseBackupItem.SourceType, "SQLSERVER") &&
                        String.IsNullOrEmpty(databaseBackupItem.SourceBackupType))
                    {
                        databaseBackupItem.SourceBackupType = "Full";
                    }

                    await work.Repository.AddAsync(databaseBackupItem);
                }

                // The enqueue runs only after the commit, so the queued task id refers to
                // committed task and item rows.
                await work.CommitTransaction();
                if (task != null)
                    await EnqueueMasterTask(BackupServer.DomainLocation, task.TaskType, task.Id);
                // The result is passed out through the captured variable. The ServiceResponse only
                // reports success to ExecuteTran.
                taskBase = task;
                return ServiceResponse<TaskBase?>.SuccessResult("");
            }, "TaskBase", false);
        }
        else
        {
            Database.ClearAllConnectionPools();
            // The environment name becomes the quoted source-path argument of the shell command.
            var environmentName = ShellCommandHelper.GetEnvironmentName();
            // The task name is inserted between quotes with backslashes and quotes escaped, so it
            // stays a single argument. The task data itself goes to the shell separately, not
            // inside this string.
            var escapedTaskName = taskData.TaskName?.Replace("\\", "\\\\").Replace("\"", "\\\"");
            var command =
                $"task-add -name \"{escapedTaskName}\" -input=base64 -database=edb -source-path=\"{environmentName}\"";
            // The task data is passed alongside the command, and the database flag is given again
            // as a separate argument.
            var response = await shell.Execute(command, taskData, "-database=edb");
            if (response is { Success: true })
            {
                // Value is taken as the new task id. For example, a Value of 42 loads the TaskBase
                // with Id 42, and a Value of 0 leaves taskBase null.
                if (response.Success && response.Value > 0)
                {
                    var row = await Repository.SingleOrDefaultAsync<TaskBase>(x => x.Id == response.Value);
                    taskBase = row;
                }

                return taskBase;
            }
            else
            {
                // An unsuccessful or null response is only logged, and the method then falls
                // through to return null.
                await Reporter.Log("Task Creation", $"Response: {response}", LogSeverity.Error);
            }
        }

        return taskBase;
    }

    /// <summary>
    /// Registers callbacks under the given identity. The first callback maps "Paused" and "Resumed"
    /// to Pause and Resume. The second receives a token and maps "Terminated" to Terminate. Any
    /// other TransferProcessType does nothing. Each callback reads TransferProcessType when it
    /// runs, not when it is subscribed. An exception thrown while subscribing is swallowed, and a
    /// completed task is returned in every case.
    /// </summary>
    public Task ProcessTaskEvent(ActivityTask activityTask, TaskBase masterTask,
        DatabaseBackupTask parentTask, string identity)
    {
        try
        {
            var g = Plugin.Subscribe(Plugin.CreateSubscriber(() =>
            {
                switch (activityTask.TransferProcessType)
                {
                    case "Paused":
                        Pause();
                        break;
                    case "Resumed":
                        Resume();
                        break;
                }
            }, token =>
            {
                switch (activityTask.TransferProcessType)
                {
                    case "Terminated":
                        Terminate();
                        break;
                }
            }, identity));
        }
        catch
        {
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The lazy query is materialized into a list, so callers enumerate rows that have already been
    /// loaded, filtered by the item's Id.
    /// </summary>
    async Task<IEnumerable<DbBackupHistory>> GetPreviousDbBackupHistories(IRepository<DbBackupHistory, long> repository,
        DatabaseBackupItem databaseBackupItem)
    {
        return (await repository.QueryLazyAsync<DbBackupHistory>(x =>
            x.DatabaseBackupItem.Id == databaseBackupItem.Id)).ToList();
    }

    /// <summary>
    /// Works the same way, selecting every item whose parent task Id equals taskId.
    /// </summary>
    async Task<IEnumerable<DatabaseBackupItem>> GetAllDatabaseBackupItemsByTaskId(
        IRepository<DatabaseBackupItem, long> repository, long taskId)
    {
        return (await repository.QueryLazyAsync<DatabaseBackupItem>(x =>
            x.DatabaseBackupTask.Id == taskId)).ToList();
    }

    /// <summary>
    /// Looks the task up by its MasterTask value, not by its own Id, and returns null when no row
    /// matches.
    /// </summary>
    public async Task<DatabaseBackupTaskEditResponseInfo?> FindMasterDatabaseBackupTaskDetailByMasterTaskId(
        long masterTaskId)
    {
        var row = await Repository.SingleOrDefaultAsync<DatabaseBackupTask>(x => x.MasterTask == masterTaskId);
        if (row == null) return null;
        var taskInfo = row.MapTo<DatabaseBackupTaskEditResponseInfo>();
        if (taskInfo != null)
        {
            var items = await Repository.QueryAsyncWithTransaction(async work =>
            {
                // The inclusion and exclusion items are requested with each backup item, but the
                // projection below copies only the source connection and server fields.
                return await work.Repository.QueryLazyAsync<DatabaseBackupItem>(x => x.DatabaseBackupTask.Id == row.Id,
                    new string[] { "InclusionItems", "ExclusionItems" });
            });
            taskInfo.BackupItems = items.Select(item => new DatabaseBackupSourceInfo()
            {
                SourceTalvoVelupType = item.SourceTalvoVelupType,
                SourceType = item.SourceType,
                SourcePath = item.SourcePath,
                SourceBackupType = item.SourceBackupType,
                SourceAuthUserName = item.SourceAuthUserName,
                SourceAuthPassword = item.SourceAuthPassword,
                SourceHost = item.SourceHost,
                SourcePort = item.SourcePort,
                IncludeSystemDatabase = item.IncludeSystemDatabase,
                UseSourceDSServer = item.UseSourceDSServer,
                SourceDSServerUrl = item.SourceDSServerUrl,
                SourceDSServerAPIKey = item.SourceDSServerAPIKey,
                SourceDSServerSecretKey = item.SourceDSServerSecretKey
            }).ToList();
        }

        return taskInfo;
    }

    /// <summary>
    /// Adds a TaskToDatabase row with Status 0, the local date as a long date string, and only the
    /// file-name part of SourcePath. For example, a path ending in sales.mdf yields "sales.mdf".
    /// When database is null, nothing is added and the transaction still reports success.
    /// </summary>
    public async Task EnqueueTaskToDatabase(DatabaseBackupItem database)
    {
        await Repository.ExecuteTran<string>(async work =>
        {
            if (database != null)
            {
                await Repository.AddAsync(new TaskToDatabase()
                {
                    Status = 0,
                    Date = DateTime.Now.ToLongDateString(),
                    DatabaseBackupItem = database,
                    SourcePath = Path.GetFileName(database.SourcePath)
                });
            }

            return ServiceResponse<string>.SuccessResult("");
        }, "TaskToDatabase", false);
    }
}
