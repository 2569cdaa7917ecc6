/*
 * Reports a file's synchronization state and schedules new uploads, sharing the in-memory
 * `_synchronizationQueue` keyed by file id. Status queries read a queued item first and fall back
 * to the stored upload task. Scheduling waits for upload recovery, routes duplicate requests into
 * finalization, and otherwise registers a queue item before posting the event to the versioning
 * dataflow block.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using System.Collections.Concurrent;
using System.Threading.Tasks.Dataflow;

namespace Sytetor.Backup.Desktop.Synchronization.Services;

public partial class FileUploadService
    : ServiceBase<ISynchronizationServiceContext>,
    IFileUploadService,
    IExceptionInspector<UploadTask>
{
    #region Control

    #endregion
    #region Implementations

    public async Task<SynchronizationStatus> GetFileStatusAsync(IServiceRequest<long> request)
    {
        // A queued item takes priority over the repository, so files still being processed report
        // live state.
        if (_synchronizationQueue.TryGetValue(request.Data, out var item))
        {
            // Only a not-yet-started task maps to Pending and a running one to InProgress; any
            // other task state defers to the upload task record for the outcome.
            return item.Status switch
            {
                TaskStatus.WaitingForActivation => SynchronizationStatus.Pending,
                TaskStatus.Running => SynchronizationStatus.InProgress,
                _ => GetSynchronizationStatusFromUploadTask(item.UploadTask),
            };
        }
        // The result may be null when no upload task exists for this file; it is passed on
        // unchanged.
        var task = await _uploadTaskRepo.FirstOrDefaultAsync(task => task.FileId == request.Data);

        return GetSynchronizationStatusFromUploadTask(task);
    }

    public async Task ScheduleFileUploadAsync(GetVersionReadyEvent getVersionReadyEvent)
    {
        #region Wait for Uploads Recovery Task to complete
        // A null recovery task counts as finished, so scheduling starts only after any recovery
        // run has completed.
        await (_uploadRecoveryTask ?? Task.CompletedTask);
        #endregion
        #region Check if the file is already in upload queue
        if (_synchronizationQueue.TryGetValue(getVersionReadyEvent.File.Id, out var syncItem))
        {
            var message = Context.MessageFactory;
            // The exception is never thrown; it carries the current upload status into the
            // finalization path.
            var alreadyInSyncQueue = message.CreateActivityException(this, ActivityOrigin.LocalService, ActivityDomain.Core, ActivityCharacteristics.Execute, ActivityExceptionType.InvalidOperation, 0, "", $"Not an exception indeed. The file is already in upload queue. UploadTask.Status: {syncItem.UploadTask?.Status} >> {GetSynchronizationStatusFromUploadTask(syncItem.UploadTask)}");
            // Pass a faulted task to invoke cleanup
            await FinalizeSynchronizationAsync(null, Task.FromException(alreadyInSyncQueue), getVersionReadyEvent);
            // The existing queue item is left as is.
            return;
        }
        #endregion

        #region Enqueue in Synchronization Queue
        // If another call added this id after the check above, GetOrAdd keeps that item instead of
        // replacing it.
        syncItem = _synchronizationQueue.GetOrAdd(getVersionReadyEvent.File.Id, (p) => Context.ObjectFactory.CreateSynchronizationQueueItem(null, getVersionReadyEvent));
        #endregion
        #region Initiate the Process Chain
        // SendAsync completes once the versioning block accepts or declines the event, starting
        // the processing chain.
        await _versioningQueue.SendAsync(getVersionReadyEvent);
        #endregion
    }
    #endregion
}
