/*
 * Starts the email backup service by ending any earlier scheduler task, raising the start event,
 * then launching a background task. That task runs under a token that is cancelled when either the
 * service's own source or the caller's token is cancelled.
 */
namespace Sytetor.Backup.Desktop.EmailBackup.Service;

using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Application.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;

public partial class EmailBackupService : ServiceBase<IEmailBackupContext>, IEmailBackupService
{
    public override async Task<bool> StartAsync(IServiceRequest request)
    {
        EndBackupSchedulerRuntimeTask(true);
            
        await StartEventAsync(request);
            
        // The linked token trips as soon as either source is cancelled.
        var cancellationToken = CancellationTokenSource.CreateLinkedTokenSource(CancellationTokenSource.Token, request.CancellationToken).Token;
            
        var requestInternal = request.Reuse(Array.Empty<long>(), cancellationToken: cancellationToken);
            
        _runtimeTask = Task.Run(async () =>
        {
        }, requestInternal.CancellationToken);
            
        // The status is set to Running whatever the task's state turns out to be.
        Status = Interoperability.Base.Encapsulation.Component.ComponentStatus.Running;

        // The result is true only for Created, WaitingForActivation, WaitingToRun or Running,
        // because those statuses sort at or below Running. A task that already completed, faulted
        // or was cancelled yields false.
        return _runtimeTask.Status <= TaskStatus.Running;
    }
}
