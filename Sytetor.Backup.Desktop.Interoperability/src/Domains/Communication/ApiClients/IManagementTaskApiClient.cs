using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

/// <summary>
/// Contract for reporting on and handing results of management and maintenance tasks to the
/// service. Every call names its task by GUID, so start, finish, status and upload calls for one
/// task must all use the same ID. Upload methods read from the given stream and do not create it.
/// </summary>
public interface IManagementTaskApiClient : IServiceClient, IComponent<ICommunicationContext>
{
    /// <summary>
    /// Reports the start of a reset task
    /// </summary>
    /// <param name="taskId">Id of the management task</param>
    Task<bool> ReportResetTaskStartAsync(Guid taskId);

    /// <summary>
    /// Reports the finish of a reset task
    /// </summary>
    /// <param name="taskId">Id of the management task</param>
    Task<bool> ReportResetTaskFinishAsync(Guid taskId);

    /// <summary>
    /// Gets the status of a maintenance task
    /// </summary>
    /// <param name="taskId">Id of the maintenance task</param>
    Task<MaintenanceTaskStatus> GetMaintenanceTaskStatusAsync(Guid taskId);

    /// <summary>
    /// Update maintenance task status
    /// </summary>
    /// <param name="taskId">Id of the maintenance task</param>
    Task<bool> ReportMaintenanceTaskStatusAsync(Guid taskId, MaintenanceTaskStatus newStatus);

    /// <summary>
    /// Uploads the results of a maintenance task
    /// </summary>
    /// <param name="taskId">Id of the maintenance task</param>
    /// <param name="content">The stream containing the results</param>
    Task<bool> UploadMaintenanceTaskResultsAsync(Guid taskId, Stream content);

    /// <summary>
    /// Downloads the results of a forced resync task containing file system entries of given selection.
    /// </summary>
    /// <param name="listType">Resync list type</param>
    Task<bool> DownloadResyncRequestedFseListAsync(Guid taskId, MaintenanceTaskResyncItemType listType, string downloadPath);

    /// <summary>
    /// Reports the beginning of a RestartService task
    /// </summary>
    /// <param name="taskId">Id of the management task</param>
    Task<bool> ReportRestartTaskHandlingAsync(Guid taskId);

    /// <summary>
    /// Reports the handling of a Sytetor Backup Service Restart task
    /// </summary>
    /// <param name="taskId">Id of the RestartService task</param>
    Task<bool> ReportServiceRestartTaskHandlingAsync(Guid taskId);

    /// <summary>
    /// Uploads the logs requested by user
    /// </summary>
    /// <param name="taskId">Id of the LogPull task</param>
    /// <param name="content">The stream containing the results</param>
    Task<bool> UploadLogpullTaskResultsAsync(Guid taskId, Stream content, string fileName);

    /// <summary>
    /// Reports the beginning of a LocalWorkspacePull task
    /// </summary>
    /// <param name="taskId">Id of the management task</param>
    Task<bool> ReportLocalWorkspacePullTaskHandlingAsync(Guid taskId);

    /// <summary>
    /// Reports the start of a self profiling task
    /// </summary>
    /// <param name="taskId">Id of the management task</param>
    Task<bool> ReportSelfProfilingTaskHandlingAsync(Guid taskId);

    /// <summary>
    /// Uploads the results of a self profiling task
    /// </summary>
    /// <param name="taskId">Id of the maintenance task</param>
    /// <param name="content">The stream containing the results</param>
    Task<bool> UploadSelfProfilingOutputAsync(Guid taskId, Stream content, string fileName);
}
