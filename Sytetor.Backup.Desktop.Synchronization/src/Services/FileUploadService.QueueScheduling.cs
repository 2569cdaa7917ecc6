using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Synchronization.Models;
using System.Collections.Concurrent;
using System.Threading.Tasks.Dataflow;
using Task = System.Threading.Tasks.Task;


namespace Sytetor.Backup.Desktop.Synchronization.Services;

public partial class FileUploadService : ServiceBase<ISynchronizationServiceContext>, IFileUploadService
{
    /// <summary>
    /// Order matters: the queue is cleared first, the recovery scheduler is started only if none is
    /// running, and the queue is resumed before the new requests are enqueued. Returns the result
    /// of enqueuing the scheduled requests.
    /// </summary>
    public async Task<bool> ScheduleAsync(IServiceRequest request)
    {
        // The queue is emptied on every call, so requests still pending from an earlier schedule
        // are dropped. The cancellation callback below is registered again on each call, and the
        // interruption source is read when cancellation fires, so a source replaced later is the
        // one cancelled.
        _synchronizationQueue.Clear();
        // Interrumpir las tareas de sincronización al cancelar.
        CancellationTokenSource.Token.Register(() => _scheduleInterruptionTokenSource?.Cancel());

        // Reanudar la cola de carga ante cambios de estado de la aplicación.
        if (_applicationStatusChangeConsumer.Status != Interoperability.Base.Encapsulation.Component.ComponentStatus.Idle)
            await _applicationStatusChangeConsumer.StartAsync(ApplicationStatusChangedEvent.TopicKey.ToString(),
                maxDegreeOfParallelism: 1,
                async (applicationStatusChangedEvent)
                    => await ResumeAsync(ServiceRequest.Empty).ConfigureAwait(false));

        // Determinar si se debe iniciar el reanudador de tareas de carga.
        if (_uploadRecoverySchedulerTask is null
            || _uploadRecoverySchedulerTask.Status >= TaskStatus.RanToCompletion)
            _uploadRecoverySchedulerTask = Task.Run(async ()
                => await RunUploadRecoverySchedulerAsync(),
                CancellationTokenSource.Token);

        // Reanudar la cola.
        await ResumeInternalAsync(request);


        // Añadir a la cola las solicitudes de sincronización y del monitor de consolidación.
        return await EnqueueScheduleRequestsAsync(request);
    }
}
