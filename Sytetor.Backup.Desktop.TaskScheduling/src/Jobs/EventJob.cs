/*
 * Runs when a Quartz trigger fires. It loads the task whose id is stored under "schedulerTaskId"
 * in the job data, stamps the task's schedule with this fire time and the next fire time, and
 * saves it. It then publishes a TaskSchedulingEvent on the TaskExecutionRequested topic through
 * the context's publisher. If no task is found, the job returns without saving or publishing
 * anything.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;
using Quartz;

namespace Sytetor.Backup.Desktop.TaskScheduling.Jobs;

public class EventJob : ComponentBase<ITaskSchedulingContext>, IJob
{
    private readonly IDataEntityRepository<TaskBase, long> _taskBaseRepository;

    public EventJob(ILifetimeScope lifetimeScope, IDataEntityRepository<TaskBase, long> taskBaseRepository) : base(lifetimeScope)
    {
        _taskBaseRepository = taskBaseRepository;
    }

    public async Task Execute(IJobExecutionContext context)
    {
        Logger.LogDebug("Job is started");

        // int.Parse throws a FormatException when the stored value is not an integer, and the
        // parsed int widens to the repository's long key.
        TaskBase? taskBase = await _taskBaseRepository.GetAsync(int.Parse(context.JobDetail.JobDataMap["schedulerTaskId"].ToString()!));

        if (taskBase is null)
        {
            return;
        }

        string topic = TaskSchedulingTopic.TaskExecutionRequested.ToString();
        TaskSchedulingEvent sEvent = new()
        {
            Id = Guid.NewGuid(),
            Topic = topic,
            Date = context.FireTimeUtc.LocalDateTime,
            IsSucceeded = true,
            TaskBase = taskBase,
            Source = this
        };

        Logger.LogDebug("TaskSchedulingEvent created");

        taskBase.TaskSchedule.LastExecutionTime = context.FireTimeUtc.LocalDateTime;
        // When Quartz reports no later fire, such as after a trigger's last run, the previous
        // NextExecutionTime is kept.
        taskBase.TaskSchedule.NextExecutionTime = context.NextFireTimeUtc.HasValue ? context.NextFireTimeUtc.Value.LocalDateTime : taskBase.TaskSchedule.NextExecutionTime;

        // Saving comes before publishing, so a failed update stops the event from being sent.
        await _taskBaseRepository.UpdateAsync(taskBase);
        await Context.Publisher.PublishAsync<TaskSchedulingEvent>(sEvent, TaskSchedulingTopic.TaskExecutionRequested.ToString());

        Logger.LogDebug("TaskSchedulingEvent published");
        Logger.LogInformation("{Name} job finished", taskBase.Name);
    }
}
