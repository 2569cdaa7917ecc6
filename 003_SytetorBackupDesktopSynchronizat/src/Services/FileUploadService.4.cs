using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service.Communication.Contract.Response;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service.Communication.Request;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.FileUpload.Response;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Handlers;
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

    public override async Task StartAsync()
    {
        CancellationTokenSource scheduleInterruptionTokenSource = null;

        #region Cancel all current uploads on shutdown

        // The registration runs when the service token is cancelled and blocks that cancelling
        // thread until every current upload has been cancelled.
        CancellationTokenSource.Token.Register(() => CancelAllCurrentUploadsAsync().ConfigureAwait(false).GetAwaiter().GetResult());
        #endregion
        #region Subscribe to Application Status Change Event

        await Context.SubscribeToTopicAsync<ApplicationStatusChangedEvent>(@event =>
        {
            // Only a resume from Paused into a status whose action is Run cuts the wait short, so
            // recovery runs right away instead of waiting out the rest of the five-minute
            // interval.
            if (@event.OldValue == ApplicationStatus.Paused && Context.Runtime.Application.ApplicationStatusActions[@event.NewValue] == ApplicationAction.Run)
            {
                // The null check covers events that arrive before the recovery loop has created
                // the token source, or after it was cleared and before the next iteration
                // recreates it.
                scheduleInterruptionTokenSource?.Cancel(false);
            }
            return Task.CompletedTask;
        });
        #endregion
        #region Recover all previously uploaded files

        // Recovery is deliberately not awaited so that base.StartAsync is not held up by its
        // endless loop.
        _ = RecoverAllUploadTasksAsync().ConfigureAwait(false);
        #endregion
        await base.StartAsync();

        #region Recovery
        async Task RecoverAllUploadTasksAsync()
        {
            #region Wait for all batches to be uploaded
            // Each cycle waits 5 seconds, runs a recovery pass if the service is running, then
            // waits up to 5 minutes, so passes are at least about 5 seconds apart even right after
            // an interruption.
            while (CancellationTokenSource.IsCancellationRequested is false)
            {
                // Why an additional delay? Why is it not part of the while-loop condition? Because all the current Task Source Treads are wasted otherwise.
                await Task.Delay(TimeSpan.FromSeconds(5), CancellationTokenSource.Token);
                // Any failure of a pass is swallowed so the loop continues until the service token
                // is cancelled.
                try
                {
                    #region Initialize the schedule interruption token source
                    // Why not initialize outside of while-loop? Because in the case of an interruption, the token source would be disposed of and an exception would be thrown. That's why this has to be done in every iteration of the while-loop.
                    scheduleInterruptionTokenSource ??= new();
                    #endregion
                    #region Wait for potentially upcoming uploads of all single batches
                    // Recovery is skipped while the service is not running, but the loop keeps
                    // cycling so it picks up again later.
                    if (IsRunning())
                    {
                        var request = Context.MessageFactory.CreateServiceRequest(this);
                        await StartUploadRecoveryAsync(request);
                    }
                    #endregion
                    try
                    {
                        // Wait until next file upload recovery
                        await Task.Delay(TimeSpan.FromMinutes(5), CancellationTokenSource.CreateLinkedTokenSource(CancellationTokenSource.Token, scheduleInterruptionTokenSource.Token).Token);
                    }
                    catch
                    {
                        // Whether the wait ended by interruption or shutdown, the used source is
                        // dropped so the next iteration creates a fresh, uncancelled one.
                        scheduleInterruptionTokenSource.Dispose();
                        scheduleInterruptionTokenSource = null;
                    }
                }
                catch
                {
                }
            }
            #endregion
        }
        #endregion
    }
    #endregion
    #region Implementations

    public async Task<SynchronizationStatus> GetFileStatusAsync(IServiceRequest<long> request)
    {
        // A queued item takes precedence over the stored task; only files absent from the queue
        // fall back to the repository.
        if (_synchronizationQueue.TryGetValue(request.Data, out var item))
        {
            return item.Status switch
            {
                TaskStatus.WaitingForActivation => SynchronizationStatus.InQueue,
                TaskStatus.Running => SynchronizationStatus.InProgress,
                _ => GetSynchronizationStatusFromUploadTask(item.UploadTask),
            };
        }
        // The task may be null when the file was never scheduled, so the helper receives null in
        // that case.
        var task = await _uploadTaskRepo.FirstOrDefaultAsync(task => task.FileId == request.Data);

        return GetSynchronizationStatusFromUploadTask(task);
    }

    public async Task ScheduleFileUploadAsync(GetVersionReadyEvent getVersionReadyEvent)
    {
        #region Wait for Uploads Recovery Task to complete
        // Scheduling waits for a running recovery so recovered and new uploads for the same file
        // are not queued side by side.
        await (_uploadRecoveryTask ?? Task.CompletedTask);
        #endregion
        #region Check if the file is already in upload queue
        if (_synchronizationQueue.TryGetValue(getVersionReadyEvent.File.Id, out var syncItem))
        {
            var message = Context.MessageFactory;
            // The refusal is raised as an activity exception rather than thrown, so the caller
            // sees no error while cleanup still runs.
            var alreadyInSyncQueue = message.CreateActivityException(this, ActivityOrigin.Service, ActivityDomain.Service, ActivityCharacteristics.Refusal, ActivityExceptionType.InvalidOperation, 0, "", $"Not an exception indeed. The file is already in upload queue. UploadTask.Status: {syncItem.UploadTask?.Status} >> {GetSynchronizationStatusFromUploadTask(syncItem.UploadTask)}");
            // Pass a faulted task to invoke cleanup
            await FinalizeSynchronizationAsync(null, Task.FromException(alreadyInSyncQueue), getVersionReadyEvent);
            return;
        }
        #endregion

        #region Enqueue in Synchronization Queue
        // GetOrAdd keeps a single item per file id even if a concurrent call added one after the
        // check above.
        syncItem = _synchronizationQueue.GetOrAdd(getVersionReadyEvent.File.Id, (p) => Context.ObjectFactory.CreateSynchronizationQueueItem(null, getVersionReadyEvent));
        #endregion
        #region Initiate the Process Chain
        await _versioningQueue.SendAsync(getVersionReadyEvent);
        #endregion
    }
    #endregion
}
