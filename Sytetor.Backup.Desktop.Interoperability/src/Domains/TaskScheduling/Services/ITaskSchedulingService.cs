/*
 * Contract for managing scheduled tasks, where every operation takes a TaskBase wrapped in an
 * IServiceRequest and answers through an IServiceResponse.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Contexts;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services
{
    public interface ITaskSchedulingService : IService<ITaskSchedulingContext>
    {
        /// <summary>
        /// Create and update hand back a TaskBase, while delete, run-now, enable and disable report
        /// only a bool.
        /// </summary>
        Task<IServiceResponse<TaskBase>> CreateScheduledTaskAsync(IServiceRequest<TaskBase> request);
        Task<IServiceResponse<bool>> DeleteScheduledTaskAsync(IServiceRequest<TaskBase> request);
        /// <summary>
        /// A second delete operation next to DeleteScheduledTaskAsync, with the same request and
        /// result shapes.
        /// </summary>
        Task<IServiceResponse<bool>> DeleteScheduledTaskPhysciallyAsync(IServiceRequest<TaskBase> request);
        Task<IServiceResponse<TaskBase>> UpdateScheduledTaskAsync(IServiceRequest<TaskBase> request);
        Task<IServiceResponse<bool>> ExecuteScheduledTaskNowAsync(IServiceRequest<TaskBase> request);
        Task<IServiceResponse<bool>> EnableScheduleAsync(IServiceRequest<TaskBase> request);
        Task<IServiceResponse<bool>> DisableScheduleAsync(IServiceRequest<TaskBase> request);
    }
}
