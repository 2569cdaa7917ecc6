/*
 * Declares the service that registers management task handlers and runs management task requests.
 * Handlers are added and removed one at a time. Requests run singly or as a sequence, and each
 * call answers with a boolean response.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Component.Management;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.RemoteManagement;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;

public interface IManagementService : IService<IApplicationManagerContext>
{
  Task<IServiceResponse<bool>> RegisterManagementTaskHandlerAsync(
    IServiceRequest<IManagementTaskHandler> request);

  Task<IServiceResponse<bool>> DeRegisterManagementTaskHandlerAsync(
    IServiceRequest<IManagementTaskHandler> request);

  Task<IServiceResponse<bool>> RunManagementTasksAsync(
    IServiceRequest<IEnumerable<ManagementTaskRequest>> request);

  Task<IServiceResponse<bool>> RunManagementTaskAsync(
    IServiceRequest<ManagementTaskRequest> request);

  /// <summary>
  /// Takes task infos and answers with task infos in a new response, so callers read the result
  /// from that response, not from their request.
  /// </summary>
  Task<IServiceResponse<IEnumerable<ManagementTaskInfo>>> InjectExistingTasksAsync(
    IServiceRequest<IEnumerable<ManagementTaskInfo>> request);
}
