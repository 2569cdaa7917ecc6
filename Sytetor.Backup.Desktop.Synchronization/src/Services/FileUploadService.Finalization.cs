/*
 * Finalizes one file upload once its handling task has ended. It works out success and
 * cancellation from the task and from several cancellation tokens, then records a bounded sync
 * history entry. A chain of checks decides whether the upload task and its recovery data are
 * deleted or kept as Failed. The finally block then uses the resulting cleanup text to release or
 * keep the file's entry in _synchronizationQueue, updates signature and hash fields, and publishes
 * the sync result event with retries. It writes a summary log and commits journal changes for
 * monitored or backup files. The cleanup strings set in the try block steer the finally block, so
 * the two parts must stay consistent.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;

namespace Sytetor.Backup.Desktop.Synchronization.Services
{
    public partial class FileUploadService : ServiceBase<ISynchronizationServiceContext>, IFileUploadService
    {
        /// <summary>
        /// Returns true when the try block finishes and false when finalization itself throws; the
        /// upload's own outcome travels in the published SynchronizationEvent, not in this result.
        /// A null uploadTask is rebuilt from syncReasonEvent.
        /// </summary>
        public async Task<bool> FinalizeSynchronizationAsync(UploadTask? uploadTask, Task uploadHandlingTask, GetVersionReadyEvent? syncReasonEvent = null)
        {
            // Stays null if the try block fails before the event is created; the catch inside the
            // finally block checks for that before publishing.
            SynchronizationEvent? syncResultEvent = default;

            bool isSucceded = false;
            bool isFailedDueToCancellation = false;
            // Both strings are filled by whichever cleanup branch runs. An empty cleanup-details
            // value in the catch block means no branch finished, which triggers a fallback
            // deletion.
            string synchronizationWastesTreatmentBehaviour = string.Empty;
            string synchronizationWastesCleanupDetails = string.Empty;
            string? synchronizationCancellationCleanupDetails = default;
            string? logData = string.Empty;

            try
            {
                // GetBaseException unwraps the AggregateException of a faulted task, so the
                // cancellation checks below see the inner OperationCanceledException type rather
                // than the wrapper.
                Exception? exception = uploadHandlingTask.Exception?.GetBaseException();

                isSucceded = uploadHandlingTask.IsCompletedSuccessfully;

                if (uploadTask is null)
                {
                    // A VersionReadyEvent carries enough data to build a full task; any other
                    // event only supplies its file, which may itself be null.
                    uploadTask = (syncReasonEvent as VersionReadyEvent) is null
                        ? Context.ObjectFactory.CreateUploadTask(syncReasonEvent?.File, null, null, null)
                        : Context.ObjectFactory.CreateUploadTask((VersionReadyEvent)syncReasonEvent);
                }

                // The event's file is preferred over a repository lookup by FileId.
                if (uploadTask.File is null)
                    uploadTask.File = syncReasonEvent?.File ?? await _fileRepo.GetAsync(uploadTask.FileId);

                if (uploadTask.File is null)
                {
                    throw new Exception("UploadTask.File is null!");
                }
                else if (_synchronizationQueue.TryGetValue(uploadTask.File.Id, out var syncInProgress))
                {
                    syncInProgress.UploadTask = uploadTask;
                }

                // Cancellation counts as any of: the handling task being canceled, the service
                // token, the event token, the file's queued cancellation source, or a
                // cancellation-type base exception. A task can therefore complete successfully and
                // still be treated as cancelled if a token was signalled meanwhile.
                isFailedDueToCancellation = (!uploadHandlingTask.IsCompletedSuccessfully && uploadHandlingTask.IsCanceled) ||
                    CancellationTokenSource?.Token.IsCancellationRequested == true || syncReasonEvent?.CancellationToken.IsCancellationRequested == true ||
                    _synchronizationQueue.TryGetValue(uploadTask.File.Id, out var syncCancelled) && syncCancelled.Cancellation?.IsCancellationRequested == true ||
                    exception is TaskCanceledException || exception is OperationCanceledException;

                syncResultEvent = Context.ObjectFactory.CreateSynchronizationEvent(_syncResultTopic, this, uploadTask.File, isSucceded, uploadTask.OperationId, syncReasonEvent);
                syncResultEvent.Exception = exception;
                syncResultEvent.File = uploadTask.File;

                SynchronizationInfo syncInfo = Context.ObjectFactory.CreateSynchronizationInfo(uploadTask);
                syncInfo.IsSuccessful = syncResultEvent.IsSucceded;
                syncInfo.Progress = 1;

                // Cancellations are not logged as errors; only real failures are.
                if (!isFailedDueToCancellation &&
                    exception != null)
                {
                    Logger.LogError(exception, "Exception at synchronization: {uploadTaskExceptionMessage} File: {FileId}-{FilePath}", exception.Message, uploadTask.File.Id, uploadTask.File.Path);
                }

                // Precedence is Cancelled, then NotTransferring when no version path exists, then
                // TransferCompleted or Failed. For example, a successful task with a blank
                // VersionPath gets NotTransferring, yet isSucceded stays true and the success
                // branch below still runs.
                uploadTask.Status = isFailedDueToCancellation ? FileTransferStatus.Cancelled :
                                                       string.IsNullOrWhiteSpace(uploadTask.VersionPath) ? FileTransferStatus.NotTransferring :
                                                       uploadHandlingTask.IsCompletedSuccessfully ? FileTransferStatus.TransferCompleted :
                                                       FileTransferStatus.Failed;

                // Files inside a service folder are left out of the history.
                if (uploadTask.File?.Parent?.IsServiceFolder != true)
                {
                    _syncHistory.Enqueue(syncInfo);
                }

                // Drops one oldest entry whenever the count passes 25, so with one call at a time
                // the history holds at most 25 entries.
                if (_syncHistory.Count > 25)
                {
                    _syncHistory.TryDequeue(out _);
                }

                // The first matching branch decides the task's fate. Only the branch that finds
                // the task row still stored keeps it; every other branch deletes it.
                if (isSucceded)
                {
                    // A successful upload clears any deletion mark and stamps the sync time from
                    // the result event's date.
                    syncResultEvent.File!.DeletedAt = null;

                    syncResultEvent.File!.SynchedAt = syncResultEvent.Date;

                    // Only the file row itself is written, not its referenced entities.
                    await _fileRepo.UpdateAsync(syncResultEvent.File!, options =>
                                                                                        options.UpdateReferencedEntities = false);
                    synchronizationWastesTreatmentBehaviour = await DeleteUploadTaskAsync(uploadTask, $"the upload finalized as {uploadTask.Status}");
                    synchronizationWastesCleanupDetails = ConstStringSyncWastesTreatmentBehaviourCleanupSuccessful;
                }
                else if (uploadTask.Status == FileTransferStatus.NotTransferring || uploadTask.Status == FileTransferStatus.Cancelled)
                {
                    synchronizationWastesTreatmentBehaviour = await DeleteUploadTaskAsync(uploadTask, $"the upload finalized as {uploadTask.Status}");
                    synchronizationWastesCleanupDetails = ConstStringSyncWastesTreatmentBehaviourCleanupRecoveryNotPreferred;
                }
                else if (uploadTask.TotalPart <= 1)
                {
                    synchronizationWastesTreatmentBehaviour = await DeleteUploadTaskAsync(uploadTask, $"no need to keep recovery data for failed single part uploads. File version length: {uploadTask.VersionLength}");
                    synchronizationWastesCleanupDetails = ConstStringSyncWastesTreatmentBehaviourCleanupSinglePart;
                }
                else if (!isFailedDueToCancellation &&
                        exception != null &&
                        uploadTask.PartInfos?.MaxBy(part => part.UploadedAt)?.UploadedAt < DateTime.Now.AddHours(-12))
                {
                    synchronizationWastesTreatmentBehaviour = await DeleteUploadTaskAsync(uploadTask, "unrecoverable exception");
                    synchronizationWastesCleanupDetails = ConstStringSyncWastesTreatmentBehaviourCleanupRecoveryNotPreferred;
                }
                else if (uploadTask.UploadRequestEvent.LocalVersionInfo.ContentType == VersionContentType.Stream ||
                        uploadTask.File.FileVersioningType == FileVersioningType.Usn)
                {
                    synchronizationWastesTreatmentBehaviour = await DeleteUploadTaskAsync(uploadTask, "non-continuable backup");
                    synchronizationWastesCleanupDetails = ConstStringSyncWastesTreatmentBehaviourCleanupNonContinuableBackup;
                }
                else if (uploadTask.Id != 0 && await _uploadTaskRepo.GetAsync(uploadTask.Id) is not null)
                {
                    uploadTask.Status = FileTransferStatus.Failed;
                    await _uploadTaskRepo.UpdateAsync(uploadTask, options =>
                                                                            options.UpdateReferencedEntities = false);
                    synchronizationWastesCleanupDetails = ConstStringSyncWastesTreatmentBehaviourKeepRecoverable;
                    synchronizationWastesTreatmentBehaviour = "Kept";
                }
                else
                {
                    // Reached when the task was never stored or its row is gone.
                    synchronizationWastesTreatmentBehaviour = await DeleteUploadTaskAsync(uploadTask, "subject file doesn't exist in files table");
                    synchronizationWastesCleanupDetails = ConstStringSyncWastesTreatmentBehaviourCleanupInconsistent;
                }

                return true;
            }
            catch (Exception finalizeUploadTaskException)
            {
                // The file is resolved again so the error log can name it.
                uploadTask.File ??= syncReasonEvent?.File ?? await _fileRepo.GetAsync(uploadTask.FileId);

                Logger.LogError(finalizeUploadTaskException, "Error at synchronization finalization of file: {BackupFileName}, UploadTask: {UploadTask}", uploadTask.File?.Name, uploadTask);

                // Deletes the task only if no cleanup branch had recorded its details. This also
                // covers an exception thrown inside DeleteUploadTaskAsync before the details were
                // assigned.
                if (synchronizationWastesCleanupDetails == string.Empty)
                {
                    synchronizationWastesTreatmentBehaviour = await DeleteUploadTaskAsync(uploadTask, "Finalization exception!");
                }

                return false;
            }
            finally
            {
                // The inner try lets a failure anywhere in the ending sequence still fall back to
                // publishing the result event.
                try
                {
                    // The default result is that the queue entry stays, unless a branch below says
                    // otherwise.
                    synchronizationCancellationCleanupDetails = ConstStringCancellationDataKept;

                    uploadTask.File ??= syncReasonEvent?.File ?? await _fileRepo.GetAsync(uploadTask.FileId);

                    // On a conflict exception the queue entry is left untouched.
                    if (syncResultEvent?.Exception is Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling.ActivityException ex && ex.Type == ActivityExceptionType.Conflict)
                    {
                        synchronizationCancellationCleanupDetails = ConstStringCancellationDataKeptAsFileIsAlreadyInSync;
                    }
                    else if (synchronizationWastesCleanupDetails == ConstStringSyncWastesTreatmentBehaviourKeepRecoverable)
                    {
                        synchronizationCancellationCleanupDetails = ConstStringCancellationDataKeptAsSyncIsRecoverable;

                        if (_synchronizationQueue.TryGetValue(uploadTask.FileId, out var queuedSync))
                        {
                            queuedSync.Status = TaskStatus.RanToCompletion;
                        }
                    }
                    else if (_synchronizationQueue.TryRemove(uploadTask.File?.Id ?? -1, out var syncItem))
                    {
                        syncItem.Status = TaskStatus.RanToCompletion;
                        syncItem.Cancellation!.Dispose();
                        synchronizationCancellationCleanupDetails = ConstStringCancellationDataRemoved;
                    }

                    bool syncResultEventPublished = false;

                    logData = $"Sync result. File: {uploadTask.File?.Id}-{uploadTask.File?.Path}, IsSuccessful: {isSucceded}, Status: {uploadTask.Status}";

                    // Publishes unless the upload failed, was not cancelled, had several parts and
                    // belongs to a MonitoredChild. Only that failed multipart monitored case skips
                    // publishing here.
                    if (syncResultEvent.IsSucceded ||
                         isFailedDueToCancellation ||
                         uploadTask.TotalPart <= 1 ||
                         uploadTask.File?.ManagedType != ManagedFileSystemEntryType.MonitoredChild)
                    {
                        int retryCount;

                        // Both alternatives of the pattern are Backup, so only Backup entries take
                        // the current hash and hash date as their synced values.
                        if (syncResultEvent.IsSucceded &&
                            uploadTask.File?.ManagedType is ManagedFileSystemEntryType.Backup or ManagedFileSystemEntryType.Backup)
                        {
                            syncResultEvent.File!.Hash = syncResultEvent.File.CurrentHash;
                            syncResultEvent.File!.ModifiedAt = syncResultEvent.File.CurrentHashDate;
                        }

                        if (syncResultEvent.IsSucceded && !string.IsNullOrWhiteSpace(uploadTask.SignaturePath))
                        {
                            // Built from the file's previous SignatureId, or its Id, before that
                            // ID is overwritten just below, so this path points to the old
                            // signature file.
                            string signaturePath = Path.Join(IRuntimeInfo.WorkspacePathS, "Signatures", uploadTask.File.SignatureId ?? uploadTask.File.Id.ToString()) + ".sig";

                            // The new signature ID is the uploaded signature's file name without
                            // its extension.
                            uploadTask.File!.SignatureId = Path.GetFileNameWithoutExtension(uploadTask.SignaturePath);
                            uploadTask.File!.SignatureHash = uploadTask.SignaturePath.CalculateFileHash();

                            if (syncReasonEvent is VersionReadyEvent versionReadyEvent &&
                                versionReadyEvent.LocalVersionInfo?.VersionType == VersionType.Base)
                            {
                                // Only a base version updates the stored last base signature hash.
                                uploadTask.File!.LastBaseSignatureHash = uploadTask.File.SignatureHash;
                            }

                            if (System.IO.File.Exists(signaturePath))
                            {
                                // Resets attributes so a read-only old signature file can still be
                                // deleted.
                                System.IO.File.SetAttributes(signaturePath, FileAttributes.Normal);
                                System.IO.File.Delete(signaturePath);
                            }
                        }

                        // Saves the file only when the hash or signature fields above were
                        // changed.
                        if (syncResultEvent.IsSucceded &&
                            (uploadTask.File?.ManagedType is ManagedFileSystemEntryType.Backup or ManagedFileSystemEntryType.Backup ||
                             !string.IsNullOrWhiteSpace(uploadTask.SignaturePath)))
                        {
                            await _fileRepo.UpdateAsync(syncResultEvent.File!);
                        }

                        Exception? publishException = null;
                        // PublishAsync reports failure through the callback rather than by
                        // throwing, so the captured exception drives the retries.
                        await Context.Publisher.PublishAsync(syncResultEvent, syncResultEvent.Topic, ex => publishException = ex);

                        syncResultEventPublished = true;

                        // The pre-increment condition allows four retries after the first attempt,
                        // five attempts in all, 3 seconds apart. After the first failure
                        // retryCount is 1 and the log shows 2/5.
                        for (retryCount = 0; publishException != null && ++retryCount < 5;)
                        {
                            Logger.LogDebug($"Retrying failed publication of sync result in 3 seconds.. {retryCount + 1}/5 Event data: {logData}");

                            publishException = null;
                            await Task.Delay(TimeSpan.FromSeconds(3));
                            await Context.Publisher.PublishAsync(syncResultEvent, syncResultEvent.Topic, ex => publishException = ex);
                        }

                        if (publishException != null)
                        {
                            Logger.LogCritical("Sync result event publish failed.. Event data: " + logData);
                        }
                    }

                    // Cleanup behaviour is logged only for failures or when cleanup was anything
                    // other than a successful cleanup.
                    if (!isSucceded ||
                        synchronizationWastesCleanupDetails != ConstStringSyncWastesTreatmentBehaviourCleanupSuccessful)
                    {
                        logData += $"\nCleanup behaviour: {synchronizationWastesCleanupDetails}";
                    }

                    // Cleanup details are added when the upload failed, when the queue entry was
                    // not removed, or when the deletion result text contains "Failed! ".
                    if (!isSucceded ||
                        synchronizationCancellationCleanupDetails != ConstStringCancellationDataRemoved ||
                        synchronizationWastesTreatmentBehaviour.Contains("Failed! "))
                    {
                        logData += $"\nCleanup details: {synchronizationWastesTreatmentBehaviour.TrimEnd(' ', ',')}, {synchronizationCancellationCleanupDetails}";
                    }

                    if (!isSucceded)
                    {
                        logData += $"\nSyncResultEvent EventId: {syncResultEvent.Id}, IsSucceeded: {syncResultEvent.IsSucceded}, IsPublished: {(syncResultEvent.IsPublished ? "yes" : "no")}";
                        logData += $"\nTaskId: {uploadTask.Id}, OperationId: {uploadTask.OperationId}, SyncRequestEventId: {syncReasonEvent?.Id}, SyncResultEventId: {syncResultEvent.Id}";
                    }

                    if (isSucceded)
                    {
                        Logger.LogInformation(logData);
                    }
                    else if (!syncResultEventPublished && uploadTask.File.FileVersioningType == FileVersioningType.Usn)
                    {
                        await Context.Publisher.PublishAsync(syncResultEvent, syncResultEvent.Topic);

                        Logger.LogWarning(logData);
                    }
                    else
                    {
                        Logger.LogWarning(logData);
                    }

                    // Journal changes are committed for MonitoredChild and Backup entries,
                    // whatever the outcome.
                    if (uploadTask?.File?.ManagedType is ManagedFileSystemEntryType.MonitoredChild or ManagedFileSystemEntryType.Backup)
                    {
                        await _fileRepo.CommitJournalChangesAsync();
                    }

                    // Clears the working strings once the sequence has finished.
                    synchronizationCancellationCleanupDetails = logData = null;
                }
                catch (Exception ex)
                {
                    // Fallback path: logs the failure, then publishes the result event once,
                    // without retries, if it exists.
                    Logger.LogError(ex, "Upload finalization ending error!");

                    if (syncResultEvent == null)
                    {
                        Logger.LogWarning($"Unable to publish sync result event as it is null! File: {uploadTask?.File ?? syncReasonEvent?.File}");
                    }
                    else
                    {
                        if (isFailedDueToCancellation && syncResultEvent.Exception != null)
                        {
                            Logger.LogError(ex, "Upload was canceled and finalization had error!");
                        }

                        await Context.Publisher.PublishAsync(syncResultEvent, syncResultEvent.Topic);

                        Logger.LogWarning($"Sync result event published without fully performing the finalization sequence! File: {uploadTask?.File ?? syncReasonEvent?.File ?? syncResultEvent?.File}");
                    }

                    // Commits journal changes even when the ending sequence failed.
                    if (uploadTask?.File?.ManagedType is ManagedFileSystemEntryType.MonitoredChild or ManagedFileSystemEntryType.Backup)
                    {
                        await _fileRepo.CommitJournalChangesAsync();
                    }
                }
            }
        }
    }
}
