/*
 * Builds the plain model objects of the database backup domain from individual values: connection
 * info, tasks, schedules, parameters, backup items, history rows and their create-request data,
 * pagination responses and execution contexts. Most methods only copy their arguments into a new
 * object's properties without checks, so null or out-of-range values pass through unchanged.
 * Backup file entries come from the inherited managed file system entry factory. Execution
 * contexts tie a fresh cancellation source to any tokens the caller supplies.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using System.Threading;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileSystemModel = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Factory;

public class DatabaseBackupObjectFactory : ObjectFactory, IDatabaseBackupObjectFactory
{
    /// <summary>
    /// Holds the file system object factory from the constructor; it is readonly, so it cannot be
    /// reassigned after construction.
    /// </summary>
    private readonly IFileSystemObjectFactory _fileSystemObjectFactory;

    /// <summary>
    /// Receives the file system factory through constructor injection and stores it without a null
    /// check.
    /// </summary>
    public DatabaseBackupObjectFactory(IFileSystemObjectFactory fileSystemObjectFactory)
    {
        _fileSystemObjectFactory = fileSystemObjectFactory;
    }

    /// <summary>
    /// Copies the five values into a new connection info; databaseFilePath becomes DbPath, and the
    /// password is stored exactly as given.
    /// </summary>
    public DatabaseConnectionInfo CreateDatabaseConnectionInfo(DatabaseServerType databaseServerType, string serverAddress, string userName, string password, string databaseFilePath)
    {
        return new DatabaseConnectionInfo()
        {
            ServerType = databaseServerType,
            ServerAddress = serverAddress,
            UserName = userName,
            Password = password,
            DbPath = databaseFilePath
        };
    }

    /// <summary>
    /// Maps taskId to TaskBaseId, which links the parameter to its owning task; DataType and Value
    /// stay strings and are not parsed or validated.
    /// </summary>
    public TaskParameter CreateTaskParameter(long taskParameterId, long taskId, string parameterName, string parameterDataType, string parameterValue)
    {
        return new TaskParameter()
        {
            Id = taskParameterId,
            TaskBaseId = taskId,
            Name = parameterName,
            DataType = parameterDataType,
            Value = parameterValue,
        };
    }

    /// <summary>
    /// Either execution time may be null, for example for a schedule that has never run; the cron
    /// string is stored without being parsed or checked.
    /// </summary>
    public TaskSchedule CreateTaskSchedule(int taskScheduleId, int taskId, DateTime? lastExecutionTime, DateTime? nextExecutionTime, string cronString)
    {
        return new TaskSchedule()
        {
            Id = taskScheduleId,
            LastExecutionTime = lastExecutionTime,
            NextExecutionTime = nextExecutionTime,
            CronString = cronString
        };
    }

    /// <summary>
    /// Sets both the key values (TaskTypeId, TaskScheduleId) and the related objects, but never
    /// compares them, so a caller can pass an id that differs from taskType.Id or taskSchedule.Id.
    /// </summary>
    public TaskBase CreateTask(int taskId, string taskName, string taskDescription, long taskTypeId, Lookup taskType, long taskScheduleId, TaskSchedule taskSchedule, bool isEnabled, List<TaskParameter> taskParameters, Lookup taskBaseStatusType)
    {
        return new TaskBase()
        {
            Id = taskId,
            Name = taskName,
            Description = taskDescription,
            TaskTypeId = taskTypeId,
            TaskType = taskType,
            TaskScheduleId = taskScheduleId,
            TaskSchedule = taskSchedule,
            IsEnabled = isEnabled,
            TaskParameters = taskParameters,
            StatusType = taskBaseStatusType
        };
    }

    /// <summary>
    /// backupTempDirectory may be null; backupNewDatabases is stored as BackupNewDbs, and
    /// completedAndTotal is kept as the preformatted string it arrives as.
    /// </summary>
    public DatabaseBackupTask CreateDatabaseBackupTask(long taskId, TaskBase task, long serverTypeId, Lookup serverType, string serverAddress, string userName, string password, string databaseFilePath, bool backupNewDatabases, string? backupTempDirectory, long databaseBackupStatusTypeId, Lookup databaseBackupStatusType, string completedAndTotal)
    {
        return new DatabaseBackupTask()
        {
            Id = taskId,
            Task = task,
            ServerTypeId = serverTypeId,
            ServerType = serverType,
            ServerAddress = serverAddress,
            UserName = userName,
            Password = password,
            DatabaseFilePath = databaseFilePath,
            BackupNewDbs = backupNewDatabases,
            BackupTempDirectory = backupTempDirectory,
            StatusTypeId = databaseBackupStatusTypeId,
            StatusType = databaseBackupStatusType,
            CompletedAndTotal = completedAndTotal,
        };
    }

    /// <summary>
    /// backupFile may be null when no backup file exists yet; databaseName becomes DbName, and
    /// statusDate is required, unlike lastExecutionTime.
    /// </summary>
    public DatabaseBackupItem CreateDatabaseBackupItem(long databaseBackupItemId, long databaseBackupTaskId, DatabaseBackupTask databaseBackupTask, File? backupFile, string databaseName, DateTime? lastExecutionTime, bool isBackupEnabled, string lastErrorMessage, long statusTypeId, Lookup statusType, DateTime statusDate, string originalPath)
    {
        return new DatabaseBackupItem()
        {
            Id = databaseBackupItemId,
            DatabaseBackupTaskId = databaseBackupTaskId,
            DatabaseBackupTask = databaseBackupTask,
            BackupFile = backupFile,
            DbName = databaseName,
            LastExecutionTime = lastExecutionTime,
            IsBackupEnabled = isBackupEnabled,
            LastErrorMessage = lastErrorMessage,
            StatusTypeId = statusTypeId,
            StatusType = statusType,
            StatusDate = statusDate,
            OriginalPath = originalPath,
        };
    }

    /// <summary>
    /// Id is fixed at 0 instead of coming from an argument. DatabaseBackupItemId and
    /// RowStatusTypeId are read from the objects passed in, so a null databaseBackupItem or
    /// rowStatusType throws NullReferenceException here. statusType has no id read from it and may
    /// be null.
    /// </summary>
    public DbBackupHistory CreateDatabaseBackupHistory(DatabaseBackupItem databaseBackupItem, DateTime startTime, long durationInSeconds, long length, string description, Lookup statusType, double progress, Lookup rowStatusType)
    {
        return new DbBackupHistory()
        {
            Id = 0,
            DatabaseBackupItem = databaseBackupItem,
            DatabaseBackupItemId = databaseBackupItem.Id,
            StartTime = startTime,
            Duration = durationInSeconds,
            Length = length,
            Description = description,
            StatusType = statusType,
            Progress = progress,
            RowStatusType = rowStatusType,
            RowStatusTypeId = rowStatusType.Id,
        };
    }

    /// <summary>
    /// Carries the values for one history row keyed by item id alone, so it does not need the item
    /// object that CreateDatabaseBackupHistory requires.
    /// </summary>
    public DatabaseBackupItemHistoryCreateRequestData CreateDatabaseBackupItemHistoryCreateRequestData(long databaseBackupItemId, DateTime startTime, long durationInSeconds, long length, double progress, Lookup statusType, string message)
    {
        return new DatabaseBackupItemHistoryCreateRequestData()
        {
            DatabaseBackupItemId = databaseBackupItemId,
            StartTime = startTime,
            DurationInSeconds = durationInSeconds,
            Length = length,
            Progress = progress,
            StatusType = statusType,
            Message = message
        };
    }

    /// <summary>
    /// Passes 0 for both numeric arguments and the current local time for both times. For example,
    /// a path ending in db.bak gives the name db.bak and the extension .bak, because
    /// Path.GetExtension keeps the leading dot.
    /// </summary>
    public File? CreateBackupFileAsync(string path)
    {
        // The entry is created as a Backup entry, and the cast gives null if the factory returns
        // something other than File.
        var file = CreateManagedFileSystemEntry(0, Path.GetFileName(path), Path.GetExtension(path), path, 0, FileSystemModel.FileSystemEntry.FileSystemEntryType.File, FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType.Backup, DateTime.Now, DateTime.Now) as File;

        // Only a successful cast is changed; a null result goes back to the caller, who must
        // handle it.
        if (file != null)
        {
            file.ManagedType = FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType.Backup;
        }

        return file;
    }

    /// <summary>
    /// Wraps one page of item infos with its pagination info. The sequence is stored as given and
    /// not materialized, so a lazy query runs only when the caller enumerates it.
    /// </summary>
    public PaginationResponse<DatabaseBackupItemInfo> CreateDbBackupItemPageResponse(IEnumerable<DatabaseBackupItemInfo> databaseBackupItemInfos, PaginationInformation paginationInformation)
    {
        return new PaginationResponse<DatabaseBackupItemInfo>()
        {
            Objects = databaseBackupItemInfos,
            PaginationInfo = paginationInformation
        };
    }


    /// <summary>
    /// Works like the item page builder, but for history rows.
    /// </summary>
    public PaginationResponse<DbBackupHistory> CreateDbBackupHistoryPageResponse(IEnumerable<DbBackupHistory> dbBackupHistories, PaginationInformation paginationInformation)
    {
        return new PaginationResponse<DbBackupHistory>()
        {
            Objects = dbBackupHistories,
            PaginationInfo = paginationInformation
        };
    }

    /// <summary>
    /// UltimateCancellationToken is cancelled when the context's own Cancellation source or any of
    /// the controller tokens is cancelled; with no controller tokens, it follows only the new
    /// source.
    /// </summary>
    public DatabaseBackupTaskExecutionContext CreateDatabaseBackupTaskExecutionContext(DatabaseBackupTask databaseBackupTask, params CancellationToken[] controllerTokens)
    {
        // Each context gets its own source, so cancelling one run through Cancellation does not
        // cancel other contexts that share the same controller tokens.
        CancellationTokenSource cancellationTokenSource = new();

        // Union drops duplicate tokens, so a controller token passed twice is linked only once.
        return new DatabaseBackupTaskExecutionContext()
        {
            TaskId = databaseBackupTask.Id,
            DatabaseBackupTask = databaseBackupTask,
            Cancellation = cancellationTokenSource,
            UltimateCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(controllerTokens.Union(new[] { cancellationTokenSource.Token }).ToArray()).Token
        };
    }
}
