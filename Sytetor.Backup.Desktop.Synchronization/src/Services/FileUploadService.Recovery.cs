/*
 * Resumes persisted upload tasks that never reached a successful or invalid state, one stored task
 * at a time. Each task is first screened against its own status, its file, its hashes, the version
 * and signature copies on disk, and its entry in the synchronization queue; a task that fails a
 * check is deleted and then either saved or finalized. A task that passes gets a fresh uploader
 * whose run, followed by FinalizeSynchronizationAsync, joins a pool capped at MaxParallelUpload.
 * The method returns once every pooled run and its finalization has ended.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Components.Upload;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;

namespace Sytetor.Backup.Desktop.Synchronization.Services;

public partial class FileUploadService : ServiceBase<ISynchronizationServiceContext>, IFileUploadService
{
    #region Upload methods                                

    /// <inheritdoc/>
    public async Task RecoverFilesNotCompletedSynchronizationAsync()
    {
        // The query result is materialized with ToList so that the loop works on a fixed snapshot
        // while tasks are deleted and updated during it.
        var uploadTasks = (await _uploadTaskRepo.QueryAsync(task => task.Status != FileTransferStatus.Successful && task.Status != FileTransferStatus.Invalid)).ToList();
        Logger.LogDebug("{desc}", uploadTasks.Any() ? "Synchronization recovery started." : "No synchronization recovery needed.");
        // Holds the running upload-plus-finalization tasks so their number can be capped and they
        // can be awaited together at the end.
        List<Task> parallelUploads = new();
        foreach (var uploadTask in uploadTasks)
        {
            try
            {
                await WaitForProceedSignalAsync($"Begin recovery of file: {uploadTask.File?.Path}", CancellationTokenSource.Token);
                Logger.LogDebug("Starting recovery of file: {uploadTaskFilePath}", uploadTask.File);
                var cancellationToken = CancellationTokenSource.Token;
                // The token is read after the proceed wait, so a cancellation or stop that happens
                // during that wait is seen here; returning ends the whole pass, not just this
                // task.
                if (cancellationToken.IsCancellationRequested || !IsRunning())
                {
                    return;
                }

                // Throttle: with a limit of 3 and three uploads pooled, the fourth task waits here
                // until one upload completes and is removed, so the pool size stays at or below
                // the limit.
                if (parallelUploads.Count >= _synchronizationConfiguration.MaxParallelUpload)
                {
                    var completedTask = await Task.WhenAny(parallelUploads);
                    parallelUploads.Remove(completedTask);
                }

                // A task without a file looks up key -1. Any queue status before RanToCompletion
                // (Created through WaitingForChildrenToComplete) means the file is still being
                // handled, so it is skipped; syncItem is kept for the checks further down.
                if (_synchronizationQueue.TryGetValue(uploadTask.File?.Id ?? -1, out var syncItem) && syncItem.Status < TaskStatus.RanToCompletion)
                {
                    Logger.LogDebug("Synchronization recovery skipped for file: {uploadTaskFilePath}. The file is already being uploaded right now.", uploadTask.File.Path);
                    continue;
                }

                string? skipRootCause = null;
                // The checks run in a fixed order, and the first failing check decides the
                // outcome. Only this case and the missing version copy finalize the
                // synchronization with a faulted task carrying the cause; all the others save the
                // task through UpdateUploadTaskAsync.
                if (uploadTask.Status == FileTransferStatus.TransferCompleted)
                {
                    skipRootCause = $"the task has a status of {uploadTask.Status}, it exists probably due a post-upload cleanup failure";
                    await DeleteUploadTaskAsync(uploadTask, skipRootCause);
                    await FinalizeSynchronizationAsync(uploadTask, Task.FromException(new Exception(skipRootCause)));
                    continue;
                }
                // Only this branch passes true as the third argument to DeleteUploadTaskAsync.
                if (uploadTask.Status is FileTransferStatus.Cancelled or FileTransferStatus.Failed)
                {
                    await DeleteUploadTaskAsync(uploadTask, $"Unrecoverable, the task has a status of {uploadTask.Status}", true);
                    await UpdateUploadTaskAsync(uploadTask);
                    continue;
                }
                if (string.IsNullOrWhiteSpace(uploadTask.OperationId))
                {
                    await DeleteUploadTaskAsync(uploadTask, skipRootCause = "operation id is absent");
                    await UpdateUploadTaskAsync(uploadTask);
                    continue;
                }
                if (uploadTask.File is null)
                {
                    await DeleteUploadTaskAsync(uploadTask, skipRootCause = "source file info is absent");
                    await UpdateUploadTaskAsync(uploadTask);
                    continue;
                }
                if (!uploadTask.File.Exists())
                {
                    await DeleteUploadTaskAsync(uploadTask, skipRootCause = "source physical file doesn't exist anymore");
                    await UpdateUploadTaskAsync(uploadTask);
                    continue;
                }
                // File is known to be non-null from here on. Entries that are not MonitoredChild
                // must carry a version hash; MonitoredChild entries skip both hash checks.
                if (uploadTask.File is not { ManagedType: ManagedFileSystemEntryType.MonitoredChild } && string.IsNullOrWhiteSpace(uploadTask.FileHash))
                {
                    await DeleteUploadTaskAsync(uploadTask, skipRootCause = "version hash info is absent");
                    await UpdateUploadTaskAsync(uploadTask);
                    continue;
                }
                // The hash stored on the file is preferred, and the file is hashed from its path
                // only when that value is null. Because of this, the message can print an empty
                // file hash even though a computed hash differed.
                if (uploadTask.File is not { ManagedType: ManagedFileSystemEntryType.MonitoredChild } && (uploadTask.File.Hash ?? uploadTask.File.Path.CalculateFileHash()) != uploadTask.FileHash)
                {
                    await DeleteUploadTaskAsync(uploadTask, skipRootCause = ($"source file and version have different hashes, probably file has changed. " +
                        $"\n" +
                        $"Hash on file: {uploadTask.File.Hash}, hash on upload task: {uploadTask.FileHash}"));
                    await UpdateUploadTaskAsync(uploadTask);
                    continue;
                }
                if (!System.IO.File.Exists(uploadTask.VersionPath))
                {
                    skipRootCause = "physical copy of version is absent, the version probably already uploaded or the upload task being recovered exists due a post-upload cleanup failure";
                    await DeleteUploadTaskAsync(uploadTask, skipRootCause);
                    await FinalizeSynchronizationAsync(uploadTask, Task.FromException(new Exception(skipRootCause)));
                    continue;

                }
                // A signature is optional: the check applies only when a signature path is set.
                if (!string.IsNullOrWhiteSpace(uploadTask.SignaturePath) && !System.IO.File.Exists(uploadTask.SignaturePath))
                {
                    await DeleteUploadTaskAsync(uploadTask, skipRootCause = "signature file doesn't exist physically");
                    await UpdateUploadTaskAsync(uploadTask);
                    continue;
                }
                // syncItem stays null when the queue lookup above found nothing.
                if (syncItem is null)
                {
                    await DeleteUploadTaskAsync(uploadTask, skipRootCause = "sync runtime data is absent");
                    await UpdateUploadTaskAsync(uploadTask);
                    continue;
                }
                if (syncItem.SyncSource is null)
                {
                    await DeleteUploadTaskAsync(uploadTask, skipRootCause = "sync runtime data is corrupt");
                    await UpdateUploadTaskAsync(uploadTask);
                    continue;
                }
                // The stored status is changed only after all checks have passed, and the sync
                // source becomes the request event the upload reports against.
                uploadTask.Status = FileTransferStatus.InProgress;
                uploadTask.UploadRequestEvent = syncItem.SyncSource;

                Logger.LogInformation("Recovering upload operation. OperationId:{uploadTaskOperationId} FileName: {uploadTaskFileName}", uploadTask.OperationId, uploadTask.File?.Name);

                var uploader = _uploaderFactory.CreateFileUploader(
                    uploadTask.VersionLength,
                    _synchronizationConfiguration.PartLength,
                    FileVersioningType.Normal);
                Exception? exception = null;

                try
                {
                    uploader.Logger = Logger;
                    uploader.CompressionAlgorithm = Context.Configuration.GlobalPolicy.FileCompressionAlgorithm;
                    uploader.UploadExceptionHandlerAsync = InspectActivityExceptionAsync;
                    // Progress saves from the uploader write only the task's own columns, not the
                    // entities it references.
                    uploader.UploadTaskSaveHandler = async uploadTaskParameter =>
                    {
                        // Sync internal properties only.
                        await _uploadTaskRepo.UpdateAsync(uploadTaskParameter, options => options.UpdateReferencedEntities = false);
                        return uploadTaskParameter;
                    };
                    // Marking the queue item Running makes the lookup check treat this file as
                    // busy while its upload is under way.
                    syncItem.Status = TaskStatus.Running;
                    var uploadHandlingTask = uploader.StartNewAsync(uploadTask, CancellationTokenSource.Token);
                    // The continuation runs finalization whether the upload succeeded, failed or
                    // was cancelled. Unwrap makes the pooled task finish only when finalization
                    // itself has finished.
                    uploadHandlingTask = uploadHandlingTask.ContinueWith(task => FinalizeSynchronizationAsync(uploadTask, task)).Unwrap();

                    parallelUploads.Add(uploadHandlingTask);
                }
                catch (Exception ex)
                {
                    exception = ex;
                }
                finally
                {
                    // Disposal runs whether or not setup threw, and it is awaited right after the
                    // upload has been started.
                    await uploader.DisposeAsync();
                }
                // The captured exception is rethrown only after disposal, so the outer catch can
                // finalize this task.
                if (exception is not null)
                    throw exception;
            }
            catch (Exception ex)
            {
                // A failure in one task is turned into a faulted finalization, and the loop
                // carries on with the next stored task.
                await FinalizeSynchronizationAsync(uploadTask, Task.FromException(ex));
            }

        }

        // Every run still in the pool, including its finalization, is awaited before the method
        // returns.
        await Task.WhenAll(parallelUploads);
    }
    #endregion
}
