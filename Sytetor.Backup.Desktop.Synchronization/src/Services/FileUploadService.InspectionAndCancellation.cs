/*
 * Decides how the upload pipeline should react to a failed upload activity, and handles
 * cancelling, recovering and cleaning up uploads. Exceptions are sorted by type, error code or
 * message text into an abort, restart or retry directive. Upload-specific exceptions go to an
 * overload that also considers how long ago the last part was uploaded. Cancellation signals the
 * token kept for each queued upload, and the recovery task is started at most once while it is
 * still running. Cleanup deletes local part and version files, then the stored upload task record,
 * and returns a summary of which steps finished.
 */
using Autofac;
using Autofac.Features.Indexed;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Synchronization.Models;
using System.Collections.Concurrent;
using System.Text.Json;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Synchronization.Services;

public partial class FileUploadService : ServiceBase<ISynchronizationServiceContext>, IFileUploadService
{
    #region Methods

    #region Interface Impelentations

    #region IExceptionInspector

    /// <summary>
    /// The checks run in a fixed order and the first match wins, so changing the order changes
    /// results. For example, a canceled operation wrapped in another exception aborts before any
    /// error code is looked at. An upload exception whose message says the multipart upload is
    /// missing also aborts without reaching the upload-specific overload.
    /// </summary>
    public async Task<ActivityDirective> InspectActivityExceptionAsync(Exception exception)
    {
        if (exception.GetBaseException() is OperationCanceledException)
        {
            return new ActivityDirective { SuggestedFlow = ActivityFlow.Abort, Comments = "The operation was canceled!" };
        }

        if (exception.Message.Contains("The specified multipart upload does not exist."))
        {
            return new ActivityDirective
            {
                SuggestedFlow = ActivityFlow.Abort,
                Comments = "Cloud-side upload data is absent. The upload can't be completed!"
            };
        }


        // The pattern match gives the variable the generic type, so this call resolves to the
        // overload below rather than recursing into this method.
        if (exception is ActivityException<UploadTask> activityException)
        {
            return await InspectActivityExceptionAsync(activityException);
        }

        // Code 40400 is matched on the exception itself or on its innermost base exception, so a
        // wrapped activity exception is also recognised.
        if (exception is ActivityException fileAPIException && fileAPIException.ErrorCode == 40400
            || exception.GetBaseException() is ActivityException fileApiException && fileApiException.ErrorCode == 40400)
        {
            return new ActivityDirective
            {
                SuggestedFlow = ActivityFlow.Restart,
                Comments = "Uploads with missing mandatory parameters should be restarted!"
            };
        }


        // Code -40346 is also matched on the wrapper or the innermost exception, and its message
        // is copied into the directive comment.
        if (exception is ActivityException signatureSignatureException && signatureSignatureException.ErrorCode == -40346
            || exception.GetBaseException() is ActivityException signatureSignatureException2 && signatureSignatureException2.ErrorCode == -40346) 
        {
            return new ActivityDirective
            {
                SuggestedFlow = ActivityFlow.Retry,
                Comments = $"Retry should be performed for other signature related exceptions '{exception.Message}'."

            };
        }


        if (exception.Message.Contains("File to be synced doesn't exist anymore!"))
        {
            return new ActivityDirective
            {
                SuggestedFlow = ActivityFlow.Abort,
                Comments = "Local file doesn't exist. The upload can't be completed!"
            };
        }

        // Anything not matched above is retried by default.
        return new ActivityDirective { SuggestedFlow = ActivityFlow.Retry, Comments = "Retry should be performed for unrecognized exceptions." };
    }

    public Task<ActivityDirective> InspectActivityExceptionAsync(ActivityException<UploadTask> exception)
    {
        ActivityDirective activityFlowDecision;
        // Takes the newest UploadedAt among the recorded parts. If PartInfos is null, the value is
        // null and the lifted comparison below is false, so the error code decides.
        var lastPartUploaded = exception.Subject.PartInfos?.MaxBy(part => part.UploadedAt)?.UploadedAt;
        // Compared in local time. Example: last part at 08:00 yesterday and now 21:00 is 25 hours
        // ago, which is earlier than now minus 12 hours, so the upload is restarted whatever its
        // error code.
        if (lastPartUploaded < DateTime.Now.AddHours(-12))
        {
            activityFlowDecision = new ActivityDirective
            {
                SuggestedFlow = ActivityFlow.Restart,
                Comments = $"The last successful part upload was more than 12 hours ago! {lastPartUploaded}"
            };
        }
        else
        {
            // A recent upload is restarted only for code 40400; any other code is retried.
            if (exception.ErrorCode == 40400)
            {
                activityFlowDecision = new ActivityDirective
                {
                    SuggestedFlow = ActivityFlow.Restart,
                    Comments = "Uploads with missing mandatory parameters should be restarted!"
                };
            }
            else
            {
                activityFlowDecision = new ActivityDirective
                {
                    SuggestedFlow = ActivityFlow.Retry,
                    Comments = "Retry should be performed for unrecognized exceptions."
                };
            }
        }

        return Task.FromResult(activityFlowDecision);
    }

    #endregion

    #region IFileUploadService

    public async Task<IServiceResponse<bool>> StartUploadRecoveryAsync(IServiceRequest request)
    {
        return await TryServiceResponseAsync<bool>(() =>
        {
            // TaskStatus values from RanToCompletion onward are the finished states (completed,
            // canceled, faulted). A new recovery run starts only when none exists or the previous
            // one has finished. The check is made before taking the lock, and only the assignment
            // is inside it.
            if (_uploadRecoveryTask is null || _uploadRecoveryTask.Status >= TaskStatus.RanToCompletion)
            {
                lock (StateLock)
                {
                    _uploadRecoveryTask = RecoverFilesNotCompletedSynchronizationAsync();
                }
            }

            // Reports true whether a new recovery run was started or one was already running.
            return Task.FromResult(true);
        } );
    }

    #endregion

    #endregion

    #region FileUploadService


    /// <summary>
    /// Cancels all on going synchronization operations and returns if all pending operations were sucessfully cancelled.
    /// </summary>
    /// <returns>True if all synchronizations were successfully cancelled; otherwise false.</returns>
    private Task<bool> CancelAllCurrentUploadsAsync()
    {
        // The non-short-circuit & makes every queued upload get a cancellation request, even after
        // one has returned false. The Result calls do not block, because CancelUploadInternal
        // returns only completed tasks.
        var overallResult = _synchronizationQueue.Keys.Aggregate(true, (current, cancellationDataKey) => current & CancelUploadInternal(cancellationDataKey, false).Result);
        Logger.LogWarning("All current uploads cancelled: {overallResult}", overallResult);
        return Task.FromResult(overallResult);
    }

    private Task<bool> CancelUploadInternal(long key, bool logCancellationStatus)
    {
        // An upload that is not queued counts as successfully cancelled.
        if (!_synchronizationQueue.ContainsKey(key)) return Task.FromResult(true);
        // False is returned only if the entry disappears between the ContainsKey check and this
        // lookup.
        if (_synchronizationQueue.TryGetValue(key, out var cancellationData))
        {
            // This only signals the token; the running upload must observe it to stop, and the
            // entry stays in the queue here.
            cancellationData.Cancellation.Cancel();

            if (logCancellationStatus)
            {
                Logger.LogWarning("Upload cancelled. File id: {key}", key);
            }

            return Task.FromResult(true);
        }

        if (logCancellationStatus)
        {
            Logger.LogWarning("Upload cancellation failed. File id: {key}", key);
        }

        return Task.FromResult(false);
    }

    private async Task<string> DeleteUploadTaskAsync(UploadTask uploadTask, string reason, bool logActivity = false)
    {
        var cleanupDetails = string.Empty;
        try
        {
            // Multi-part uploads keep one local file per part. Example: TotalPart 3 with
            // VersionPath "v.delta" removes v.delta.part1, v.delta.part2 and v.delta.part3.
            if (uploadTask.TotalPart > 1)
            {
                for (var partIndex = 1; partIndex <= uploadTask.TotalPart; partIndex++)
                {
                    var partFilePath = $"{uploadTask.VersionPath}.part{partIndex}";
                    var versionFileAccessResult = await _synchronizationHelper.CheckFileAccessibilityAsync(partFilePath, "recover synchronization of monitored file part", false);

                    // A part that is already missing is skipped. Any other access failure throws,
                    // and the catch below logs it, so the remaining parts and the record are left
                    // in place.
                    if (versionFileAccessResult.checkIsOk)
                    {
                        System.IO.File.Delete(partFilePath);
                    }
                    else if(!versionFileAccessResult.resultMessage.StartsWith("File doesn't exist at specified path:"))
                    {
                        throw new Exception($"{versionFileAccessResult.resultMessage} for part {partIndex}");
                    }
                }

                cleanupDetails += ConstStringCleanupDetailsPartsDeleted;
            }

            // The version file is deleted only when it is a delta file, or when it belongs to a
            // backup entry and sits under the temp folder (case-insensitive prefix match). Other
            // version paths are never deleted here.
            if (!string.IsNullOrWhiteSpace(uploadTask.VersionPath) && (uploadTask.VersionPath.EndsWith(".delta") ||
                uploadTask.File?.ManagedType == ManagedFileSystemEntryType.Backup && uploadTask.VersionPath.Trim().ToLowerInvariant().StartsWith(IRuntimeInfo.TempFolderPathS.ToLowerInvariant())))
            {
                var versionFileAccessResult = await _synchronizationHelper.CheckFileAccessibilityAsync(uploadTask.VersionPath, "recover synchronization of monitored file", false);

                if (versionFileAccessResult.checkIsOk)
                {
                    System.IO.File.Delete(uploadTask.VersionPath);
                }
                else if (!versionFileAccessResult.resultMessage.StartsWith("File doesn't exist at specified path:"))
                {
                    throw new Exception(versionFileAccessResult.resultMessage);
                }

                cleanupDetails += ConstStringCleanupDetailsVersionDeleted;
            }

            // An Id of 0 is treated as never stored, so the repository is not queried. The record
            // is removed through the two-argument overload.
            if (uploadTask.Id != 0 && await _uploadTaskRepo.GetAsync(uploadTask.Id) is not null)
            {
                await DeleteUploadTaskAsync(uploadTask, true);
                cleanupDetails += ConstStringCleanupDetailsUploadTaskDeleted;
            }
            else
            {
                cleanupDetails += ConstStringCleanupDetailsUploadTaskWasAlreadyDeleted;
            }

            if (logActivity)
            {
                Logger.LogDebug($"Successful cleanup of {uploadTask.Status.ToString().ToLowerInvariant() + " upload operation."}. Reason: {reason}, Details: {cleanupDetails}");
            }
        }
        catch (Exception exception)
        {
            var operationDescription = uploadTask.Status.ToString().ToLowerInvariant() + " upload operation.";
            // The details gathered before the failure are kept behind the "Failed!" prefix, so the
            // result shows which steps completed. The exception is logged and not rethrown.
            cleanupDetails = "Failed! " + cleanupDetails;
            Logger.LogError(exception, "Unsuccessful cleanup of {uploadDescription}. Reason: {reason}, Details: {cleanupDetails}", operationDescription, reason, cleanupDetails);
        }

        return cleanupDetails;
    }

    #endregion

    #endregion
}
