/*
 * Sends a finished upload task either back into the version upload path or on to finalization, and
 * can clear all stored upload tasks. A faulted task's exception is inspected first. A suggested
 * retry within the item's retry limit re-sends monitored child files, while other files cancel the
 * shared sync token before finalizing.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;
using Sytetor.Backup.Desktop.Synchronization.Models;

namespace Sytetor.Backup.Desktop.Synchronization.Services;

public partial class FileUploadService
{
    private async Task HandleUploadTaskCompletionAsync(Task t, UploadQueueItem uploadQueueItem,
        CancellationTokenSource syncCancellation)
    {
        // Successful, null or exception-free tasks skip inspection, so they never count toward
        // retries.
        var exceptionInspectionResult = t != null && !t.IsCompletedSuccessfully && t.Exception != null
            ? await this.InspectActivityExceptionAsync(t.Exception)
            : null;

        // Because of short-circuiting, the counter goes up only when a retry is suggested. Counts
        // 1 through 4 retry, and the fifth suggested retry falls through to finalization.
        if (exceptionInspectionResult is { SuggestedFlow: ActivityFlow.Retry } &&
            ++uploadQueueItem.VersionReadyEvent.NumberOfRetries < 5)
        {
            if (uploadQueueItem.UploadTask.File is
                {
                    ManagedType: ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredChild
                })
            {
                Logger.LogDebug(
                    $"Restarting file sync with missing cloud-side mandatory upload parameters. File: {uploadQueueItem.UploadTask.File}");

                // The retry turns off creation of a new cloud version before re-entering the
                // handler.
                uploadQueueItem.VersionReadyEvent.CreateNewCloudVersion = false;

                await this.VersionUploadHandlerAsync(uploadQueueItem);

                return;
            }

            if (!syncCancellation.IsCancellationRequested)
            {
                syncCancellation.Cancel();
            }

            await this.FinalizeSynchronizationAsync(uploadQueueItem.UploadTask, t, uploadQueueItem.VersionReadyEvent);

            return;
        }

        await this.FinalizeSynchronizationAsync(uploadQueueItem.UploadTask, t, uploadQueueItem.VersionReadyEvent);
    }


    public async Task<IServiceResponse<bool>> StopUploadsAsync()
    {
        var tasks = await _uploadTaskRepo.GetAllAsync();

        foreach (var uploadTask in tasks)
        {
            // Tasks are deleted one after another, each awaited before the next.
            await DeleteUploadTaskAsync(uploadTask, true);
        }

        return Context.MessageFactory.CreateServiceResponse(this, true);
    }
}
