/*
 * Uploads one file version to the cloud and handles the result. The handler gets or creates a
 * per-file synchronization queue item keyed by file id and links its cancellation with the event's
 * token. It builds an uploader from the version length, configured part length and versioning
 * type, wires its callbacks, starts it, and passes the finished task to
 * HandleUploadTaskCompletionAsync. On failure it logs the error, lets a backup file's activity
 * exception be processed, then either retries by calling itself or finalizes the synchronization
 * with the error. If error handling itself fails, the nested catches log the combined exceptions.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Components.Download;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Components.Upload;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Synchronization.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Synchronization.Services;

public partial class FileUploadService : ServiceBase<ISynchronizationServiceContext>, IFileUploadService
{
    /// <summary>
    /// Called whenever a file version upload is required.
    /// </summary>
    /// <param name="uploadQueueItem">The upload task and the version ready event of the file whose content to upload to the cloud.</param>
    public async Task VersionUploadHandlerAsync(UploadQueueItem uploadQueueItem)
    {
        // A missing task or event ends the call without finalizing anything.
        if (uploadQueueItem?.UploadTask is null || uploadQueueItem?.VersionReadyEvent is null)
        {
            return;
        }

        try
        {
            // Keying by file id makes repeated events for one file, including the recursive retry
            // below, share one queue item and its cancellation source; the factory runs only when
            // no entry exists yet.
            SynchronizationQueueItem syncItem = _synchronizationQueue.GetOrAdd(uploadQueueItem.VersionReadyEvent.File.Id, fileId => Context.ObjectFactory.CreateSynchronizationQueueItem(uploadQueueItem.UploadTask, uploadQueueItem.VersionReadyEvent));
            // The upload token fires when either the per-file queue item is cancelled or the
            // event's own token is cancelled.
            CancellationTokenSource fileLinkedCts = CancellationTokenSource.CreateLinkedTokenSource(syncItem.Cancellation.Token, uploadQueueItem.VersionReadyEvent.CancellationToken);

            try
            {
                IFileUploader fileUploader = _uploaderFactory.CreateFileUploader(uploadQueueItem.VersionReadyEvent.LocalVersionInfo.VersionLength, _synchronizationConfiguration.PartLength, uploadQueueItem.VersionReadyEvent.File.FileVersioningType);

                try
                {
                    fileUploader.Logger = this.Logger;
                    fileUploader.CompressionAlgorithm = Context.Configuration.GlobalPolicy.FileCompressionAlgorithm;
                    // The uploader reports errors through the same inspection used by the retry
                    // decision in the catch below.
                    fileUploader.UploadExceptionHandlerAsync = InspectActivityExceptionAsync;
                    fileUploader.UploadTaskSaveHandler = async (uploadTask) => { return await UpdateUploadTaskAsync(uploadTask); };
                    // The compressed length reported by the uploader is checked against this queue
                    // item's version before the cloud file is saved.
                    fileUploader.CloudFileSaveHandler = async (compressedLength) => { return await VerifyCloudVersionLengthAsync(uploadQueueItem, compressedLength); };

                    // ContinueWith runs for a finished, faulted or cancelled upload alike, so
                    // failures of StartNewAsync reach the completion handler inside the task
                    // rather than the catch below.
                    await fileUploader.StartNewAsync(uploadQueueItem.UploadTask, fileLinkedCts.Token).ContinueWith(async (task) =>
                    {
                        await HandleUploadTaskCompletionAsync(task, uploadQueueItem, syncItem.Cancellation);
                    });
                }
                finally
                {
                    // Disposal happens after the outer await returns, which can be before the
                    // continuation has finished.
                    if (fileUploader is not null)
                    {
                        await fileUploader.DisposeAsync();
                    }
                }
            }
            finally
            {
                fileLinkedCts.Dispose();
            }
        }
        catch (Exception innerEx)
        {
            try
            {
                // Cancellations are not logged, but they still go through the handling below.
                if (innerEx is not OperationCanceledException)
                {
                    innerEx.Log($"Upload event handling failed! File: {uploadQueueItem.VersionReadyEvent.File}", this.Logger, this);
                }

                IExceptionProcessor<File> exceptionProcessorService = Context.Services.ServiceScope.Resolve<IExceptionProcessor<File>>();

                // A file that has vanished locally is not marked for re-ensuring; this check
                // matches on the exception's message text.
                if (!innerEx.Message.Contains("File to be synced doesn't exist anymore!"))
                {
                    uploadQueueItem.VersionReadyEvent.File?.MarkAsReEnsureNeeded();
                }

                ActivityException activityEx = innerEx as ActivityException;
                File afterErrorFile = null;

                // Only backup-managed files that failed with an ActivityException are processed;
                // in every other case afterErrorFile stays null and the flow goes straight to
                // finalization.
                if (uploadQueueItem.VersionReadyEvent.File?.ManagedType == ManagedFileSystemEntryType.Backup && activityEx is not null)
                {
                    afterErrorFile = await exceptionProcessorService.ProcessActivityExceptionAsync(activityEx.AttachSubject<File>(uploadQueueItem.VersionReadyEvent.File));
                }

                ActivityDirective activityDirective = afterErrorFile is not null ? await InspectActivityExceptionAsync(activityEx) : null;

                // The counter is incremented only when a retry is suggested, and before the
                // comparison. Starting from 0, the values 1 through 4 retry and the value 5
                // finalizes, so there are at most four retries.
                if (activityDirective is not null && activityDirective.SuggestedFlow == ActivityFlow.Retry && ++uploadQueueItem.VersionReadyEvent.NumberOfRetries < 5)
                {
                    uploadQueueItem.VersionReadyEvent.File = afterErrorFile;  // Its version info must be re-constructed.
                    this.Logger.LogDebug($"Restarting file sync. {activityDirective.Comments} File: {uploadQueueItem.VersionReadyEvent.File}");
                    // The retry does not ask for a new cloud version.
                    uploadQueueItem.VersionReadyEvent.CreateNewCloudVersion = false;
                    // The recursive call reuses the same queue item and counter, so the retry
                    // limit holds across attempts.
                    await VersionUploadHandlerAsync(uploadQueueItem);
                }
                else
                {
                    // Finalization receives a faulted task that carries the original error.
                    await FinalizeSynchronizationAsync(uploadQueueItem.UploadTask, Task.FromException(innerEx), uploadQueueItem.VersionReadyEvent ?? uploadQueueItem.VersionReadyEvent);
                }
            }
            catch (Exception outerEx)
            {
                try
                {
                    // Both the upload error and the handling error are kept together for logging
                    // and finalization.
                    AggregateException multipleErrorException = new AggregateException(innerEx, outerEx);
                    multipleErrorException.Log($"Version upload exception handling failed! File: {uploadQueueItem?.VersionReadyEvent?.File}", this.Logger, this);

                    await FinalizeSynchronizationAsync(uploadQueueItem?.UploadTask, Task.FromException(multipleErrorException), uploadQueueItem?.VersionReadyEvent);
                }
                catch (Exception finalizationEx)
                {
                    AggregateException finalizationException = new AggregateException(innerEx, outerEx, finalizationEx);
                    // This is the last level: the error is only logged and nothing is rethrown to
                    // the caller.
                    finalizationException.Log($"Unsuccessful version upload finalization failed! Sync of folder will never be completed. A service restart is required. File: {uploadQueueItem?.VersionReadyEvent?.File}", this.Logger, this);
                }
            }
        }
    }
}
