/*
 * Declares a component that handles remote management tasks. It lists its tasks, says whether it
 * accepts a subject and action pair or a full request, runs requests, and cancels by request or by
 * id.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.RemoteManagement;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Component.Management;

public interface
  IManagementTaskHandler : IComponent
{
  IEnumerable<ManagementTask> Tasks { get; }
  bool CanHandle(ManagementTaskSubject managementTaskSubject, ManagementTaskAction managementTaskAction);
  bool CanHandle(ManagementTaskRequest managementTaskRequest);
  ManagementTask Handle(ManagementTaskRequest managementTaskRequest, CancellationToken cancellationToken = default);

  /// <summary>
  /// Despite its name, HandleAsync returns a ManagementTask, not a Task, so it cannot be awaited.
  /// </summary>
  ManagementTask HandleAsync(ManagementTaskRequest managementTaskRequest,
    CancellationToken cancellationToken = default);
  Task<ManagementTask> CancelAsync(ManagementTaskRequest managementTaskRequest);
  Task<ManagementTask> CancelAsync(Guid managementTaskRequestId);
}
