/*
 * Exposes task scheduling as a service that keeps stored TaskBase records and the scheduler's jobs
 * in step. Each public operation wraps a call to the injected scheduling manager, and for some the
 * repository, in a try/catch that logs a failure and returns a service response carrying a
 * component exception instead of throwing. Creating a task saves it first so it has an Id,
 * registers an EventJob unless its schedule type parameter says Manual, then saves it again.
 * Starting and stopping the service start and stop the scheduler itself, and the start is retried
 * a bounded number of times.
 */
using Autofac;

using Microsoft.Extensions.Logging;

using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;
using Sytetor.Backup.Desktop.TaskScheduling.Components;
using Sytetor.Backup.Desktop.TaskScheduling.Jobs;

namespace Sytetor.Backup.Desktop.TaskScheduling.Services;

public class TaskSchedulingService : ServiceBase<ITaskSchedulingContext>, ITaskSchedulingService
{
    private readonly IDataEntityRepository<TaskBase, long> _taskBaseRepo;
    private readonly ITaskScheduling _taskSchedulingManager;

    /// <summary>
    /// Counts failed start attempts across the recursive retries in StartInternalAsync; it is reset
    /// to zero both on success and when giving up, so a later start begins counting from scratch.
    /// </summary>
    private int _numberOfAttemptsToStartScheduler;

    public TaskSchedulingService(ILifetimeScope lifetimeScope, IDataEntityRepository<TaskBase, long> taskBaseRepo,
        ITaskScheduling taskSchedulingManager) : base(lifetimeScope)
    {
        _taskBaseRepo = taskBaseRepo;
        _taskSchedulingManager = taskSchedulingManager;
    }

    public async Task<IServiceResponse<TaskBase>> CreateScheduledTaskAsync(IServiceRequest<TaskBase> request)
    {
        try
        {
            Logger.LogDebug($"{nameof(CreateScheduledTaskAsync)} called");

            // Only the Id of the created entity is copied back onto the request data, so the same
            // object carries the new key into job creation and the later update.
            request.Data.Id = (await _taskBaseRepo.CreateAsync(request.Data)).Id;

            TaskBase taskBase = request.Data;
            // The parameter value is compared as text against the Manual enum name; any other
            // value goes through CreateJobAsync, whose returned task is the one saved. A task with
            // no parameter of this name throws here and ends in the catch.
            if (taskBase.TaskParameters.FirstOrDefault(x => x.Name == "TaskScheduleType").Value !=
                TaskScheduleType.Manual.ToString())
                taskBase = await _taskSchedulingManager.CreateJobAsync<EventJob>(taskBase);

            // This second write stores whatever CreateJobAsync set on the task; for a Manual task
            // it saves the same data again.
            TaskBase scheduledTask = await _taskBaseRepo.UpdateAsync(taskBase);

            Logger.LogInformation("Job created. Task Id: {scheduledTaskId}, Task Name: {scheduledTaskName}",
                scheduledTask.Id, scheduledTask.Name);

            return Context.MessageFactory.CreateServiceResponse(this, scheduledTask);
        }
        catch (Exception ex)
        {
            // Unlike the other methods, this one logs with structured placeholders and passes the
            // exception object itself.
            Logger.LogError(ex, "Job not created. Task Name: {TaskBaseName}", request.Data.Name);

            ComponentExceptionBase componentException =
                Context.MessageFactory.CreateComponentException(this, "Job not created.");

            return Context.MessageFactory.CreateServiceResponse<TaskBase>(this, null, exception: componentException);
        }
    }

    public async Task<IServiceResponse<bool>> DeleteScheduledTaskAsync(IServiceRequest<TaskBase> request)
    {
        try
        {
            Logger.LogDebug($"{nameof(DeleteScheduledTaskAsync)} called");

            // Only the scheduling manager is asked to delete; the repository record is not touched
            // here.
            await _taskSchedulingManager.DeleteSchedulerAsync(request.Data);

            return Context.MessageFactory.CreateServiceResponse(this, true);
        }
        catch (Exception ex)
        {
            Logger.LogError($"Job not deleted. Task Name: {request.Data.Name} \nException Message: {ex.Message}");

            ComponentExceptionBase componentException =
                Context.MessageFactory.CreateComponentException(this, "Job not deleted.");

            return Context.MessageFactory.CreateServiceResponse(this, false, componentException);
        }
    }

    public async Task<IServiceResponse<bool>> DeleteScheduledTaskPhysciallyAsync(IServiceRequest<TaskBase> request)
    {
        try
        {
            Logger.LogDebug($"{nameof(DeleteScheduledTaskPhysciallyAsync)} called");

            // As with the non-physical delete, the repository is not called; all removal work is
            // left to the scheduling manager.
            await _taskSchedulingManager.DeleteSchedulerPhysciallyAsync(request.Data);

            return Context.MessageFactory.CreateServiceResponse(this, true);
        }
        catch (Exception ex)
        {
            Logger.LogError($"Job not deleted. Task Name: {request.Data.Name} \nException Message: {ex.Message}");

            ComponentExceptionBase componentException =
                Context.MessageFactory.CreateComponentException(this, "Job not deleted.");

            return Context.MessageFactory.CreateServiceResponse(this, false, componentException);
        }
    }

    public async Task<IServiceResponse<TaskBase>> UpdateScheduledTaskAsync(IServiceRequest<TaskBase> request)
    {
        try
        {
            Logger.LogDebug($"{nameof(UpdateScheduledTaskAsync)} called");

            // The scheduler is changed first and its returned task is then persisted. If the
            // repository update throws, the response reports failure although the scheduler
            // already holds the new schedule.
            TaskBase updatedTaskBase = await _taskSchedulingManager.UpdateSchedulerAsync(request.Data);

            updatedTaskBase = await _taskBaseRepo.UpdateAsync(updatedTaskBase);

            Logger.LogInformation("Job updated. Task Id: {scheduledTaskId}, Task Name: {scheduledTaskName}",
                updatedTaskBase.Id, updatedTaskBase.Name);

            return Context.MessageFactory.CreateServiceResponse(this, updatedTaskBase);
        }
        catch (Exception ex)
        {
            Logger.LogError($"Job not updated. Task Name: {request.Data.Name} \nException Message: {ex.Message}");

            ComponentExceptionBase componentException =
                Context.MessageFactory.CreateComponentException(this, "Job not updated.");

            return Context.MessageFactory.CreateServiceResponse<TaskBase>(this, null, exception: componentException);
        }
    }

    public async Task<IServiceResponse<bool>> ExecuteScheduledTaskNowAsync(IServiceRequest<TaskBase> request)
    {
        try
        {
            Logger.LogDebug($"{nameof(ExecuteScheduledTaskNowAsync)} called");

            // Runs the job through the scheduler without changing the stored task; the response
            // only says whether the call threw.
            await _taskSchedulingManager.ExecuteSchedulerNowAsync(request.Data);

            return Context.MessageFactory.CreateServiceResponse(this, true);
        }
        catch (Exception ex)
        {
            Logger.LogError($"Job not executed. Task Name: {request.Data.Name} \nException Message: {ex.Message}");

            ComponentExceptionBase componentException =
                Context.MessageFactory.CreateComponentException(this, "Job not executed.");

            return Context.MessageFactory.CreateServiceResponse(this, false, componentException);
        }
    }

    public async Task<IServiceResponse<bool>> EnableScheduleAsync(IServiceRequest<TaskBase> request)
    {
        try
        {
            Logger.LogDebug($"{nameof(EnableScheduleAsync)} called");

            // The scheduler is addressed by task Id alone. The IsEnabled flag is set and saved
            // only after this call succeeds, so a scheduler failure leaves the stored flag as it
            // was.
            await _taskSchedulingManager.EnableSchedulerAsync(request.Data.Id);

            request.Data.IsEnabled = true;
            await _taskBaseRepo.UpdateAsync(request.Data);

            return Context.MessageFactory.CreateServiceResponse(this, true);
        }
        catch (Exception ex)
        {
            Logger.LogError($"Job not enabled. Task Name: {request.Data.Name} \nException Message: {ex.Message}");

            ComponentExceptionBase componentException =
                Context.MessageFactory.CreateComponentException(this, "Job not enabled.");

            return Context.MessageFactory.CreateServiceResponse(this, false, componentException);
        }
    }

    public async Task<IServiceResponse<bool>> DisableScheduleAsync(IServiceRequest<TaskBase> request)
    {
        try
        {
            Logger.LogDebug($"{nameof(DisableScheduleAsync)} called");

            // Mirrors EnableScheduleAsync: the stored flag is cleared only once the scheduler has
            // disabled the job.
            await _taskSchedulingManager.DisableSchedulerAsync(request.Data.Id);

            request.Data.IsEnabled = false;
            await _taskBaseRepo.UpdateAsync(request.Data);

            return Context.MessageFactory.CreateServiceResponse(this, true);
        }
        catch (Exception ex)
        {
            Logger.LogError($"Job not disabled. Task Name: {request.Data.Name} \nException Message: {ex.Message}");

            ComponentExceptionBase componentException =
                Context.MessageFactory.CreateComponentException(this, "Job not disabled.");

            return Context.MessageFactory.CreateServiceResponse(this, false, componentException);
        }
    }

    protected override async Task<bool> StartInternalAsync(IServiceRequest request)
    {
        try
        {
            await _taskSchedulingManager.StartSchedulerAsync();
            _numberOfAttemptsToStartScheduler = 0;
            // The base start runs only after the scheduler has started, so the service is never
            // marked started over a scheduler that failed.
            return await base.StartInternalAsync(request);
        }
        catch (Exception ex)
        {
            // Worked trace: the first failure makes the counter 1 and the second makes it 2, each
            // followed by a 5 second wait and another try. The third failure makes it 3, so the
            // counter is reset and the exception is rethrown. That gives three attempts in all,
            // which is why the log shows a count out of 2 retries.
            if (++_numberOfAttemptsToStartScheduler < 3)
            {
                Logger.LogWarning(
                    "Failed to start TaskScheduling: {exceptionMessage}\nRetrying TaskScheduling start in {timeSpanSeconds}. {_numberOfAttemptsToStartScheduler}/2",
                    ex.Message, TimeSpan.FromSeconds(5), _numberOfAttemptsToStartScheduler);

                await Task.Delay(TimeSpan.FromSeconds(5));

                // The retry's outcome is returned directly. An exception from the last attempt
                // passes out through each enclosing catch to the caller.
                return await StartInternalAsync(request);
            }

            _numberOfAttemptsToStartScheduler = 0;

            throw;
        }
    }

    protected override async Task<bool> StopInternalAsync(IServiceRequest request)
    {
        try
        {
            await _taskSchedulingManager.StopSchedulerAsync();
            // The base stop runs only after the scheduler has stopped without error.
            return await base.StopInternalAsync(request);
        }
        catch (Exception ex)
        {
            Logger.LogError($"Failed to stop TaskScheduling. \nException Message: {ex.Message}");

            // Unlike the public operations, a stop failure is thrown rather than returned in a
            // response, and the original exception is replaced by a component exception after its
            // message is logged.
            throw Context.MessageFactory.CreateComponentException(this, "Failed to stop TaskScheduling.");
        }
    }
}
