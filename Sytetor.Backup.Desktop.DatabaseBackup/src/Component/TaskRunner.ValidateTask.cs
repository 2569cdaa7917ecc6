/*
 * Checks which database backup items can take part in a run and then asks the version management
 * service for one bulk deferred version task covering them. For each item, it resolves the
 * database in the USN library's SQL list and requires every volume holding its files to be NTFS
 * with the USN journal enabled. If an item has no backup file object yet, one is created. Any
 * failure is logged, reported through the caller's callback and stored as a failed history record,
 * and the loop goes on to the next item. A separate lazy iterator lists the backup tasks whose
 * runtime task has not finished yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Reflection;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Newtonsoft.Json;
using USNBackup;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class TaskRunner
        : ComponentBase<IDatabaseBackupContext>, ITaskRunner
    {
        /// <summary>
        /// Returns the deferred version task for the items that got a backup file.
        /// initializationErrorAction may be called for an item during validation and again after
        /// version creation, so the caller receives each rejected item through it.
        /// </summary>
        async Task<IDeferredVersionTask?> ValidateTaskAsync(IEnumerable<DatabaseBackupItem> databasesToBackup,
            Action<DatabaseBackupItem> initializationErrorAction)
        {
            // The counter and total only feed the progress messages logged while missing file
            // objects are created.
            int createFileCounter = 1;
            int createFileCount = databasesToBackup.Count(databaseBackupItem => !databaseBackupItem.BackupFileId.HasValue);

            if (createFileCount > 0)
            {
                Logger.LogDebug("Missing File Object detected. It Will Created First. Total Count : {TotalCount}", createFileCount);
            }

            // The SQL list and the drive list are each read once per call and shared by all items.
            var sqlInformations = USNBackup.StaticFunctions.GetSQLsInSystem();
            Logger.LogDebug("Database backup Journal enable check started");
            var drives = DriveInfo.GetDrives();
            // Iterates a materialized copy, so a lazy sequence is enumerated only once for this
            // loop.
            foreach (var databaseBackupItem in databasesToBackup.ToList())
            {
                // Built before the checks, so StartTime is the moment validation of this item
                // began. It is only sent when the item fails, and the failure duration is measured
                // from it.
                var databaseBackupItemHistoryCreateRequestData =
                    Context.ObjectFactory.CreateDatabaseBackupItemHistoryCreateRequestData(
                        databaseBackupItem.Id,
                        DateTime.Now,
                        0,
                        0,
                        0,
                        null,
                        string.Empty
                    );

                try
                {
                    // DbName holds instance and database joined by the separator, split at its
                    // last occurrence. For example, "SRV\SQL1" + separator + "Sales" gives
                    // instance "SRV\SQL1" and database "Sales". A name without the separator makes
                    // Substring throw, and the catch below turns that into a failed item.
                    var instanceName = databaseBackupItem.DbName
                        .Substring(0, databaseBackupItem.DbName.LastIndexOf(USNBackup.Utility.ServerDatabaseSeparator, StringComparison.Ordinal));
                    var databaseName = databaseBackupItem.DbName
                        .Substring(databaseBackupItem.DbName.LastIndexOf(USNBackup.Utility.ServerDatabaseSeparator, StringComparison.Ordinal) + 1,
                            databaseBackupItem.DbName.Length - (databaseBackupItem.DbName.LastIndexOf(USNBackup.Utility.ServerDatabaseSeparator, StringComparison.Ordinal) + 1));
                    // Names from the USN list are trimmed and compared case-insensitively with the
                    // parsed parts.
                    var sqlInformation =
                        sqlInformations.FirstOrDefault(sqlInformation => sqlInformation.InstanceName.Trim().Equals(instanceName, StringComparison.OrdinalIgnoreCase) &&
                                                                         sqlInformation.DatabaseName.Trim().Equals(databaseName, StringComparison.OrdinalIgnoreCase));
                    if (sqlInformation is not null)
                    {
                        // Bit n set means drive letter 'a'+n already passed both checks, so each
                        // drive is probed at most once per item. For example, files on D: give
                        // driveByte 3, which sets bit 8.
                        int verifiedDrives = 0;
                        foreach (var file in sqlInformation.RelatedFiles)
                        {
                            var driveRoot = Path.GetPathRoot(file);
                            // Only the first character of the root is used. A root that does not
                            // start with a letter, such as a UNC prefix, yields a value outside
                            // 0–25 and is rejected below.
                            char driveLetter = driveRoot[0];
                            driveLetter = char.ToLower(driveLetter);
                            int driveByte = (int)driveLetter - (int)'a';

                            if (driveByte > 25 || driveByte < 0)
                            {
                                throw Context.MessageFactory.CreateComponentException(this, "Invalid drive letter detected for Database : " + databaseName + ", file " + file, null);
                            }

                            if ((verifiedDrives & (1 << driveByte)) == 0)
                            {
                                var isUsnJournalEnabled = USNBackup.Utility.IsUSNJournalEnabled(driveLetter);
                                // Matched on the first letter of the drive name, with the format
                                // compared in lower case.
                                var isNtfsDrive = drives.Any(it => char.ToLower(it.Name[0]) == driveLetter && it.DriveFormat.ToLower() == "ntfs");

                                if (isUsnJournalEnabled &&
                                    isNtfsDrive)
                                {
                                    verifiedDrives |= 1 << driveByte;
                                }
                                else
                                {
                                    // Lists every failed condition for the first bad file, then
                                    // throws, so the remaining files of this item are not checked.
                                    var errorMessage = $"Can't select DB {databaseName} for backup due to issue(s) file {file}. Reason(s): ";

                                    if (!isNtfsDrive)
                                    {
                                        errorMessage += $"File should have been on NTFS volume. ";
                                    }

                                    if (!isUsnJournalEnabled)
                                    {
                                        errorMessage += $"USN Journaling with version V4 is not enabled on file's volume. ";
                                    }

                                    throw Context.MessageFactory.CreateComponentException(this, errorMessage, null);
                                }
                            }
                        }
                    }
                    else
                    {
                        // A database the USN library does not list is treated as a validation
                        // failure for this item.
                        throw Context.MessageFactory
                            .CreateComponentException(this, $"USN library is unable to access the database at the moment -TaskRunner_DatabaseBackupItemValidation. Database: {databaseBackupItem.DbName}, Server: {databaseBackupItem.DatabaseBackupTask?.ServerAddress}, Task: {databaseBackupItem.DatabaseBackupTask?.Task?.Name}",null);
                    }

                    // A file object is created only for items without a BackupFileId. After
                    // creation the item carries both the object and its id, which later steps rely
                    // on.
                    if (databaseBackupItem.BackupFileId is null)
                    {
                        Logger.LogDebug("Creating file object for database : {DbName} .... {Counter}/{TotalCount}", databaseBackupItem.DbName, createFileCounter++, createFileCount);
                        var createdFile = await this.CreateDatabaseBackupAsync(databaseBackupItem, this.taskExecutionContext.UltimateCancellationToken);

                        if (createdFile is null || createdFile.IsSuccessful is false || createdFile.Data is null)
                        {
                            Logger.LogDebug("{DbName} file is not created", databaseBackupItem.DbName);
                        }

                        databaseBackupItem.BackupFile = createdFile.Data;
                        databaseBackupItem.BackupFileId = createdFile.Data.Id;
                    }
                }
                catch (Exception exception)
                {
                    // Failures are handled per item. The callback, the status, the elapsed seconds
                    // and the exception message all go into the history record, and the loop
                    // continues.
                    Logger.LogError(exception.ToString());
                    initializationErrorAction(databaseBackupItem);
                    databaseBackupItemHistoryCreateRequestData.StatusType = Context.Data.Lookup.DatabaseBackupStatusFailed;
                    databaseBackupItemHistoryCreateRequestData.DurationInSeconds = (long)(DateTime.Now - databaseBackupItemHistoryCreateRequestData.StartTime).TotalSeconds;
                    databaseBackupItemHistoryCreateRequestData.Message = exception.Message;

                    await this.manager.CreateDatabaseBackupItemHistoryAsync(databaseBackupItemHistoryCreateRequestData);
                }
            }

            Logger.LogDebug("Database backup Journal enable check finish");

            // Only items that now hold a BackupFile are sent in the single bulk request.
            var bulkRequest = Context.MessageFactory.CreateServiceRequest(this,
                databasesToBackup.Where(item => item.BackupFile is not null).Select(item => item.BackupFile).ToList());

            var validateTaskResultDataTask = await this._versionManagementService.CreateDeferredVersionTaskAsync(bulkRequest);
            // Checks the service result before Data is read on the next line.
            validateTaskResultDataTask.ThrowIfFailedOrNull("Bulk version creation failed!");

            var deferredTask = validateTaskResultDataTask.Data!;
            var versions = deferredTask.Versions;

            // An item whose backup file path matches no returned VersionPath (ordinal comparison)
            // is also reported as an initialization error.
            foreach (DatabaseBackupItem databaseBackupItem in databasesToBackup.ToList())
            {
                if (!versions.Any(op => string.Equals(op.VersionPath, databaseBackupItem.BackupFile!.Path)))
                    initializationErrorAction(databaseBackupItem);
            }

            return deferredTask;
        }

        public IEnumerable<DatabaseBackupTask> GetRunningTasks()
        {
            // Keys are read first and each entry is looked up again, so an entry removed in
            // between is skipped.
            foreach (var taskId in _executionData.Keys)
            {
                if (!_executionData.TryGetValue(taskId, out var executionContext))
                    continue;

                // A null RuntimeTask makes the lifted comparison false. TaskStatus values below
                // RanToCompletion are the states that are not yet finished, so completed, canceled
                // and faulted tasks are excluded.
                if (executionContext.RuntimeTask?.Status < TaskStatus.RanToCompletion)
                {
                    // Runs lazily during enumeration, attaching the live execution context to the
                    // task just before it is returned.
                    executionContext.DatabaseBackupTask.CurrentExecutionContext = executionContext;
                    yield return executionContext.DatabaseBackupTask;
                }
            }
        }
    }
}
