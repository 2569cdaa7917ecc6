/*
 * Cleans up after an upload task by deleting its local part files and, for some version files, the
 * version file itself, then removing the task record. CleanUploadTaskAsync runs these steps in
 * order and calls DeleteUploadTaskAsync for the record. DeleteUploadTaskAsync first asks the
 * stream API to terminate the remote upload, then deletes the database row. Errors during cleanup
 * are logged and reported in the returned details string rather than thrown. When a delete fails,
 * the local row is either still removed or the task is marked Failed and saved.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;

namespace Sytetor.Backup.Desktop.Synchronization.Services
{
    /// <summary>
    /// File upload service.
    /// </summary>
    public partial class FileUploadService : ServiceBase<ISynchronizationServiceContext>, IFileUploadService, IExceptionInspector<UploadTask>
    {
        #region Private Methods
        /// <summary>
        /// Builds its result by appending a detail constant for each step that ran. Errors inside
        /// the try are caught, so callers get a details string instead of an exception. The reason
        /// argument only appears in log messages.
        /// </summary>
        private async Task<string> CleanUploadTaskAsync(UploadTask uploadTask,
            bool logActivity,
            string reason)
        {
            var cleanupDetails = string.Empty;
            try
            {
                // Delete file parts.
                if (uploadTask.TotalPart > 1)
                { 
                    // Parts are numbered from 1 to TotalPart inclusive: TotalPart 3 checks
                    // VersionPath.part1, .part2 and .part3. A missing part is tolerated by
                    // matching the helper's message prefix. Any other inaccessibility throws,
                    // which skips the version-file and record steps.
                    for (int i = 1; i <= uploadTask.TotalPart; i++)
                    {
                        var partPath = $"{uploadTask.VersionPath}.part{i}";
                        var partInfo = await _synchronizationHelper.CheckFileAccessibilityAsync(partPath, "recover synchronization of monitored file part");
                        if (partInfo.Item1)
                            System.IO.File.Delete(partPath);
                        else if (!partInfo.Item2.StartsWith("File doesn't exist at specified path:"))
                            throw new Exception($"{partInfo.Item2} for part {i}");
                    }

                    // Appended even when some or all parts were already missing.
                    cleanupDetails += ConstStringCleanupDetailsPartsDeleted;
                }

                // Delete compressed file version.
                if (!string.IsNullOrWhiteSpace(uploadTask.VersionPath) &&
                    (uploadTask.VersionPath.EndsWith(".delta") ||
                     uploadTask.File is { ManagedType: Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.DatabaseBackup } &&
                     uploadTask.VersionPath.Trim().ToLowerInvariant().StartsWith(IRuntimeInfo.TempFolderPathS.ToLowerInvariant())))
                {
                    // Reached only for ".delta" paths, or for database-backup files whose path
                    // starts with the temp folder path (case-insensitive). Because && binds
                    // tighter than ||, the temp-folder test applies only to the database-backup
                    // case. Other version files stay on disk.
                    var versionStatus = await _synchronizationHelper.CheckFileAccessibilityAsync(uploadTask.VersionPath, "recover synchronization of monitored file");
                    if (versionStatus.Item1)
                        System.IO.File.Delete(uploadTask.VersionPath);
                    else if(!versionStatus.Item2.StartsWith("File doesn't exist at specified path:"))
                        throw new Exception(versionStatus.Item2);

                    cleanupDetails += ConstStringCleanupDetailsVersionDeleted;
                }

                // Delete the upload task record if it still exists.
                if (uploadTask.Id != 0 && await _uploadTaskRepo.GetAsync(uploadTask.Id) != null)
                {
                    // Besides the local row, this also terminates the remote upload when the task
                    // has an OperationId.
                    await DeleteUploadTaskAsync(uploadTask);

                    cleanupDetails += ConstStringCleanupDetailsUploadTaskDeleted;
                }
                else
                {
                    // Also taken when Id is 0, meaning the task has no stored row to look up.
                    cleanupDetails += ConstStringCleanupDetailsUploadTaskWasAlreadyDeleted;
                }

                if (logActivity)
                    Logger.LogDebug(
                        $"Successful cleanup of {uploadTask.Status.ToString().ToLowerInvariant() + " upload operation."}. Reason: {reason}, Details: {cleanupDetails}");
            }
            catch (Exception e)
            {
                // Suppressed exception. It does not affect the overall workflow.
                // Yet we need logging to gather relevant diagnostics data.
                var action = uploadTask.Status.ToString().ToLowerInvariant() + " upload operation.";
                // Keeps the details gathered before the failure, so the log shows which steps had
                // already completed.
                cleanupDetails = "Failed! " + cleanupDetails;
                Logger.LogError(e,
                    "Unsuccessful cleanup of {uploadDescription}. Reason: {reason}, Details: {cleanupDetails}",
                    action, reason, cleanupDetails);
            }

            return cleanupDetails;
        }

        /// <summary>
        /// deleteLocalTaskAnyway defaults to true, as in the call from CleanUploadTaskAsync. With
        /// that value the local row is removed even when remote termination throws.
        /// </summary>
        private async Task DeleteUploadTaskAsync(UploadTask uploadTask, bool deleteLocalTaskAnyway = true)
        {
            try
            {
                // Remote termination is skipped for tasks without an OperationId and for
                // Usn-versioned files.
                if (!string.IsNullOrWhiteSpace(uploadTask.OperationId) && uploadTask.File.FileVersioningType != FileVersioningType.Usn)
                {
                    await _streamApi.TerminateUploadAsync(uploadTask.OperationId);
                }

                // The existence check avoids issuing a delete for an unsaved task (Id 0) or an
                // already removed row.
                if (uploadTask.Id != 0 && await _uploadTaskRepo.GetAsync(uploadTask.Id) != null)
                {
                    await _uploadTaskRepo.ExecuteSqlCommandAsync(
                        $"delete from UploadTasks where {nameof(UploadTask.Id)} = {uploadTask.Id}");
                }
            }
            catch (Exception e)
            {
                // When the flag is false, the row is still removed if the API reported
                // Unauthorized or NotFound.
                if (deleteLocalTaskAnyway || e is ActivityException
                    {
                        Type: ActivityExceptionType.Unauthorized or ActivityExceptionType.NotFound
                    })
                {
                    if (uploadTask.Id != 0 && await _uploadTaskRepo.GetAsync(uploadTask.Id) != null)
                    {
                        await _uploadTaskRepo.ExecuteSqlCommandAsync(
                            $"delete from UploadTasks where {nameof(UploadTask.Id)} = {uploadTask.Id}");
                    }
                }
                else
                {
                    // In all other cases the task is kept but marked Failed. It is saved without
                    // updating referenced entities, and the error is logged, not rethrown. An
                    // exception raised here inside the catch block would propagate to the caller.
                    uploadTask.Status = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations.FileTransferStatus.Failed;
                    
                    await _uploadTaskRepo.UpdateAsync(uploadTask, options =>
                    {
                        options.UpdateReferencedEntities = false;
                    });

                    Logger.LogError(e,
                        "Upload task delete failed! UploadTask Id: {Id}, File: {BackupFilePath}",
                        uploadTask.Id, uploadTask.File.Path);
                }
            }
        }
        #endregion
    }
}
