using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.ScheduledTask;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

/// <summary>
/// Contract for task bases. Unlike the other clients, it extends neither the service-client nor the
/// component interface.
/// </summary>
public interface ITaskBaseApiClient
{
    /// <summary>
    /// Gets an enumeration of task bases from cloud backend.
    /// </summary>
    /// <returns>An enumeration of task bases.</returns>
    Task<IEnumerable<TaskBaseInfo>> GetTaskBasesAsync();

    /// <summary>
    /// Gets task base with cloud id.
    /// </summary>
    /// <param name="taskBaseCloudId">Cloud instance id of task base.</param>
    /// <returns>Task Base with cloud id</returns>
    Task<TaskBaseInfo> GetTaskBaseAsync(long taskBaseCloudId);

    /// <summary>
    /// Creates a task in cloud.
    /// </summary>
    /// <param name="taskBase">A task base instance.</param>
    /// <returns>Task base creation info</returns>
    Task<TaskBaseInfo> CreateTaskBaseAsync(TaskBase taskBase);

    /// <summary>
    /// Updates task base information on cloud.
    /// </summary>
    /// <param name="taskBase">Task base instance to update.</param>
    /// <exception cref="Service.Util.Exception.BackupException">An error occurs during an API call.</exception>
    Task<TaskBaseInfo> UpdateTaskBaseAsync(TaskBase taskBase);

    /// <summary>
    /// Deletes a task base.
    /// </summary>
    /// <param name="taskBaseCloudId">Cloud-wide ID of task.</param>
    /// <returns>Operation Efficacy</returns>
    /// <exception cref="Service.Util.Exception.BackupException">An error occurs during an API call.</exception>
    Task<bool> DeleteTaskBaseAsync(long taskBaseCloudId);

    /// <summary>
    /// DeletBulkeTaskBase
    /// </summary>
    Task<bool> DeleteBulkTaskAsync(long taskBaseCloudId);
}
