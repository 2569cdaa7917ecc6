/*
 * Prepares database backups for deferred versioning and lists the execution contexts that are
 * still running. For each item, the stored name is split into instance and database and matched
 * against the SQL instances found on the machine. The USN journal is then checked on the drives
 * that hold the data and log files, and a backup file object is created if the item has none.
 * Items that fail are passed to the caller's callback and saved as failed history entries. The
 * remaining files go to the version management service in one bulk request, and a separate
 * property walks the execution data for tasks whose runtime task has not finished.
 */
using System.Collections.Concurrent;
using Autofac;
using Autofac.Core;
using Autofac.Core.Lifetime;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using USNBackup;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public partial class TaskRunner : ComponentBase<IDatabaseBackupContext>, ITaskRunner,
    IExceptionProcessor<DatabaseBackupItem>
{
    /// <summary>
    /// Returns the deferred version task built from every item that ends up with a backup file. The
    /// callback runs for items that fail validation and again for items that get no matching
    /// version, so one item can be reported twice.
    /// </summary>
    private async Task<IDeferredVersionTask> CreateDeferredVersionTasksForDatabaseBackups(
        IEnumerable<DatabaseBackupItem> databasesToBackup, Action<DatabaseBackupItem> initializationErrorAction)
    {
        var createdFileCounter = 0;

        // Counted once before the loop so the progress log can show each creation as counter over
        // total.
        var missingBackupFileCount = databasesToBackup.Count(databaseBackupItem => !databaseBackupItem.BackupFileId.HasValue);

        if (missingBackupFileCount > 0)
            Logger.LogDebug("Missing File Object detected. It Will Created First. Total Count : {TotalCount}",
                missingBackupFileCount);

        // Read once, so every item is matched against the same list of instances and databases.
        var sqlsInSystem = StaticFunctions.GetSQLsInSystem();

        Logger.LogDebug("Database backup Journal enable check started");

        // Holds drive letters whose journal has already been confirmed, so a drive shared by
        // several databases is checked only once.
        var createdJournals = new List<char>();

        foreach (var databaseBackupItem in databasesToBackup.ToList())
        {
            // Built before the try block so the catch can fill in status, duration and message;
            // its StartTime is the base for the duration.
            var itemHistoryRequestData = Context.ObjectFactory.CreateDatabaseBackupItemHistoryCreateRequestData(
                databaseBackupItem.Id, DateTime.Now, 0, 0, 0, null, string.Empty);
            try
            {
                // The split uses the last separator, so an instance part may itself contain the
                // separator: for the parts A, B and C joined by it, the instance is A plus
                // separator plus B and the database is C.
                var instanceName = databaseBackupItem.DbName.Substring(0,
                    databaseBackupItem.DbName.LastIndexOf(Utility.ServerDatabaseSeparator, StringComparison.Ordinal));

                var databaseName = databaseBackupItem.DbName.Substring(
                    databaseBackupItem.DbName.LastIndexOf(Utility.ServerDatabaseSeparator, StringComparison.Ordinal) +
                    1,
                    databaseBackupItem.DbName.Length -
                    databaseBackupItem.DbName.LastIndexOf(Utility.ServerDatabaseSeparator,
                        StringComparison.Ordinal) - 1);

                // Both reported names are trimmed and compared without case, and the first match
                // wins.
                var db = sqlsInSystem.FirstOrDefault(sqlInformation =>
                    sqlInformation.InstanceName.Trim().Equals(instanceName, StringComparison.OrdinalIgnoreCase) &&
                    sqlInformation.DatabaseName.Trim().Equals(databaseName, StringComparison.OrdinalIgnoreCase));

                if (db != null)
                {
                    var mdfFileName = string.Empty;
                    var _ldfFileName = string.Empty;

                    // If several files match, the last one in RelatedFiles wins, and names
                    // containing "._MS" also count as the data file.
                    foreach (var file in db.RelatedFiles)
                    {
                        if (file.Contains(".mdf", StringComparison.InvariantCultureIgnoreCase) ||
                            file.Contains("._MS", StringComparison.InvariantCultureIgnoreCase))
                            mdfFileName = file;

                        if (file.Contains(".ldf", StringComparison.InvariantCultureIgnoreCase))
                            _ldfFileName = file;
                    }

                    // Only the first character of the root, the drive letter, is kept as the key
                    // in createdJournals.
                    var rootPathMdf = Path.GetPathRoot(mdfFileName)[0];
                    var rootPathLdf = Path.GetPathRoot(_ldfFileName)[0];

                    if (!createdJournals.Contains(rootPathMdf))
                    {
                        if (!Utility.IsUSNJournalEnabled(rootPathMdf))
                            throw Context.MessageFactory.CreateComponentException(this,
                                $"USN Journal is not Enabled for Database : {databaseName}..");

                        createdJournals.Add(rootPathMdf);
                    }

                    // The log drive is checked only when it is not yet confirmed and differs from
                    // the data drive.
                    if (!createdJournals.Contains(rootPathLdf) && rootPathMdf != rootPathLdf)
                    {
                        if (!Utility.IsUSNJournalEnabled(rootPathLdf))
                            throw Context.MessageFactory.CreateComponentException(this,
                                $"USN Journal is not Enabled for Database : {databaseName}...");
                        createdJournals.Add(rootPathLdf);
                    }
                }
                else
                {
                    // An item with no matching database on this machine goes to the catch block
                    // and is handled as a failure.
                    throw Context.MessageFactory.CreateComponentException(
                        this,
                        $"USN library is unable to access the database at the moment -TaskRunner_DatabaseBackupItemValidation. " +
                        $"Database: {databaseBackupItem.DbName}, Server: {databaseBackupItem.DatabaseBackupTask?.ServerAddress}, Task: {databaseBackupItem.DatabaseBackupTask?.Task?.Name}");
                }

                // A backup file object is created only for items that lack one, and the counter
                // advances once per creation.
                if (!databaseBackupItem.BackupFileId.HasValue)
                {
                    Logger.LogDebug("Createing File Object For Database : {DbName} .... {Counter}/{TotalCount}",
                        databaseBackupItem.DbName, ++createdFileCounter, missingBackupFileCount);

                    var createFileObjectResponse =
                        await CreateDatabaseBackupAsync(databaseBackupItem,
                            taskExecutionContext.UltimateCancellationToken);

                    if (!createFileObjectResponse.IsSuccessful || createFileObjectResponse.Data == null)
                        Logger.LogDebug("{DbName} file is not created", databaseBackupItem.DbName);
                    databaseBackupItem.BackupFile = createFileObjectResponse.Data;
                    databaseBackupItem.BackupFileId = createFileObjectResponse.Data.Id;
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e.ToString());
                // After the failure is reported and saved as a failed history entry, the loop
                // moves on to the next item instead of stopping the batch.
                initializationErrorAction(databaseBackupItem);
                itemHistoryRequestData.StatusType =
                    Context.Data.Lookup.DatabaseBackupStatusFailed;
                itemHistoryRequestData.DurationInSeconds = (long)(DateTime.Now - itemHistoryRequestData.StartTime).TotalSeconds;
                itemHistoryRequestData.Message = e.Message;
                await manager.CreateDatabaseBackupItemHistoryAsync(itemHistoryRequestData);
            }
        }

        Logger.LogDebug("Database backup Journal enable check finish");

        // Only items holding a backup file are sent, so items that failed earlier are left out of
        // the bulk request.
        var filesRequest = Context.MessageFactory.CreateServiceRequest(this,
            databasesToBackup.Where(item => item.BackupFile != null).Select(item => item.BackupFile).ToList());

        var versionCreationResponse =
            await _versionManagementService.CreateDeferredVersionTaskAsync(filesRequest);

        // Throws instead of returning, so no partial task reaches the caller when the bulk call
        // fails.
        versionCreationResponse.ThrowIfFailedOrNull("Bulk version creation failed!");

        var deferredVersionTask = versionCreationResponse.Data;
        var versionInfos = deferredVersionTask.Versions;

        // An item whose backup file path equals no returned VersionPath is reported, using an
        // exact, case-sensitive comparison.
        foreach (var databaseBackupItem in databasesToBackup.ToList())
            if (versionInfos.All(op =>
                    !string.Equals(op.VersionPath, databaseBackupItem.BackupFile?.Path)))
                initializationErrorAction(databaseBackupItem);

        return deferredVersionTask;
    }

    /// <summary>
    /// The context shares the runner's cancellation token, so cancelling that source reaches every
    /// context built here, and reason is only logged.
    /// </summary>
    private DatabaseBackupTaskExecutionContext CreateDatabaseBackupTaskExecutionContext(DatabaseBackupTask databaseBackupTask,
        string reason)
    {
        var context = Context.ObjectFactory.CreateDatabaseBackupTaskExecutionContext(databaseBackupTask,
            _cancellationTokenSource.Token);

        Logger.LogDebug("Database task execution context created: {Context}. Case: {Reason}", context, reason);

        return context;
    }

    /// <summary>
    /// Lazily evaluated, so each enumeration reads _executionData again and reflects its state at
    /// that moment.
    /// </summary>
    private IEnumerable<DatabaseBackupTask> RelatedDatabaseTasks
    {
        get
        {
            // TryGetValue skips keys that no longer resolve. A null RuntimeTask makes the
            // comparison false, and any status below RanToCompletion (created, waiting or running)
            // counts as unfinished.
            foreach (var key in _executionData.Keys)
                if (_executionData.TryGetValue(key, out var context) &&
                    context.RuntimeTask?.Status < TaskStatus.RanToCompletion)
                {
                    // A side effect of enumeration: each yielded task gets its live context
                    // attached before the caller sees it.
                    context.DatabaseBackupTask.CurrentExecutionContext = context;

                    yield return context.DatabaseBackupTask;
                }
        }
    }
}
