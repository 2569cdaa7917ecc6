/*
 * Runs the task scheduling module on Quartz inside the agent container. It checks that a daily
 * task fires at its time and publishes its event, and that a deleted task does not fire. It also
 * checks how a periodic task with a past start is moved and repeated, and that a manual task runs
 * only on request. Each test starts a fresh agent, subscribes a consumer that queues every event
 * from the TaskExecutionRequested topic, then starts the module. Afterwards the shared Quartz
 * scheduler is shut down and the agent disposed, so the next test builds new ones.
 */
using System.Collections.Concurrent;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.TaskScheduling.Components;
using Sytetor.Backup.Desktop.Tests.Share;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.TaskScheduling;

/// <summary>
/// Quartz scheduling through the task scheduling module of the agent's container; a fired task's event is
/// taken from its topic as its consumer (the database backup service) takes it.
/// </summary>
[Collection(AgentHost.Collection)]
public class TaskSchedulingTests : IAsyncLifetime
{
    /// <summary>
    /// Filled by the consumer on the agent's threads while the test reads it, hence a concurrent
    /// queue.
    /// </summary>
    private readonly ConcurrentQueue<TaskSchedulingEvent> _published = new();
    private StartupContainer _agent = null!;
    private ITaskSchedulingService _service = null!;

    public async Task InitializeAsync()
    {
        // The agent makes its databases ready (quartz.db, and quartz.config naming it) before the
        // scheduler starts; each test starts from new ones, as the job store keeps its jobs.
        _agent = await DataAccess.DataAccessServiceTests.StartAsync();
        // Subscribed before the module starts, so an event published as soon as scheduling begins
        // still reaches the queue.
        await _agent.Resolve<IConsumer<TaskSchedulingEvent>>().StartAsync(TaskSchedulingTopic.TaskExecutionRequested.ToString(), 1, e =>
        {
            _published.Enqueue(e);
            return System.Threading.Tasks.Task.CompletedTask;
        });
        _service = _agent.Resolve<ITaskSchedulingService>();
        // The module must report a successful start before any task is created.
        Assert.True(await _agent.Resolve<ITaskSchedulingModule>().StartAsync("test"));
    }

    public async Task DisposeAsync()
    {
        // The scheduler is the process-wide default one: shut it down so the next test gets a new one.
        var scheduler = ((QuartzTaskScheduling)_agent.Resolve<ITaskScheduling>())._scheduler;
        // Checked for null, since the scheduler field may be unset.
        if (scheduler != null) await scheduler.Shutdown();
        _agent.Dispose();
    }

    private TaskBase Task(string scheduleType, TaskSchedule schedule, params (string Name, string Value)[] parameters)
    {
        // A task is of a type and in a state of the agent's lookups, as the database backup's tasks are.
        var lookups = _agent.Resolve<ILookupCollection>();
        // The type and status ids come from the agent's lookups: a database backup task type in
        // its Created status.
        var task = new TaskBase { Name = "nightly copy", IsEnabled = true, TaskSchedule = schedule, TaskTypeId = lookups.TaskTypeDatabaseBackupTask.Id, StatusTypeId = lookups.DatabaseBackupStatusCreated.Id };
        // The schedule type is passed as a TaskScheduleType parameter, and any extra parameters
        // follow it.
        task.TaskParameters.Add(new TaskParameter { Name = "TaskScheduleType", Value = scheduleType });
        foreach (var (name, value) in parameters) task.TaskParameters.Add(new TaskParameter { Name = name, Value = value });
        return task;
    }

    private TaskBase DailyTaskAt(DateTime at) =>
        Task(TaskScheduleType.Daily.ToString(), new TaskSchedule { CronString = $"{at.Second} {at.Minute} {at.Hour} * * ?" });

    private async Task<TaskBase> CreateAsync(TaskBase task)
    {
        var response = await _service.CreateScheduledTaskAsync(_service.Context.MessageFactory.CreateServiceRequest(this, task));
        // On failure, the assert message carries the agent's log without its Debug and Trace
        // lines.
        Assert.True(response.IsSuccessful, string.Join("\n", _agent.Log.Where(line => !line.StartsWith("Debug") && !line.StartsWith("Trace"))));
        return response.Data;
    }

    private async Task<bool> PublishedWithinAsync(TimeSpan timeout)
    {
        // Polls every 100 ms until an event is queued or the timeout passes; an event published
        // after the timeout is not seen.
        var until = DateTime.Now + timeout;
        while (DateTime.Now < until && _published.IsEmpty) await System.Threading.Tasks.Task.Delay(100);
        return !_published.IsEmpty;
    }

    [Fact]
    public async Task ScheduledTaskFiresAtItsTime_AndPublishesItsEvent()
    {
        // Two seconds ahead. Times are compared only to the second, since the cron string holds
        // whole seconds.
        var at = DateTime.Now.AddSeconds(2);
        var task = await CreateAsync(DailyTaskAt(at));

        Assert.Equal(at.ToString("HH:mm:ss"), task.TaskSchedule.NextExecutionTime!.Value.ToString("HH:mm:ss"));
        Assert.True(await PublishedWithinAsync(TimeSpan.FromSeconds(8)));

        // Exactly one event is expected, because the daily trigger fires once within the 8-second
        // wait.
        var schedulingEvent = Assert.Single(_published);
        Assert.Equal(task.Id, schedulingEvent.TaskBase.Id);
        // The task in the event carries the time it actually ran.
        Assert.Equal(at.ToString("HH:mm:ss"), schedulingEvent.TaskBase.TaskSchedule.LastExecutionTime!.Value.ToString("HH:mm:ss"));
    }

    [Fact]
    public async Task RemovedTaskDoesNotFire()
    {
        var task = await CreateAsync(DailyTaskAt(DateTime.Now.AddSeconds(2)));

        var deleted = await _service.DeleteScheduledTaskAsync(_service.Context.MessageFactory.CreateServiceRequest(this, task));

        // Deletion succeeds and clears the next execution time. Nothing may be published in the 4
        // seconds that span the original firing time.
        Assert.True(deleted.Data);
        Assert.Null(task.TaskSchedule.NextExecutionTime);
        Assert.False(await PublishedWithinAsync(TimeSpan.FromSeconds(4)));
    }

    [Theory]
    [InlineData(TaskPeriodicTimeType.Day, "1", 24)]
    [InlineData(TaskPeriodicTimeType.Hour, "2", 2)]
    public async Task PeriodicTaskStartingInThePast_StartsOneMinuteFromNow_AndRepeatsByItsPeriod(TaskPeriodicTimeType timeType, string period, int hours)
    {
        // The start time is three hours in the past, written with the default DateTime format.
        var task = await CreateAsync(Task(TaskScheduleType.Periodic.ToString(), new TaskSchedule(),
            ("StartTime", DateTime.Now.AddHours(-3).ToString()), ("Period", period), ("TaskPeriodicTimeType", timeType.ToString())));

        var next = task.TaskSchedule.NextExecutionTime!.Value;
        // The first run is expected about one minute from now; the 50 to 61 second window absorbs
        // the time the calls take.
        Assert.InRange(next, DateTime.Now.AddSeconds(50), DateTime.Now.AddSeconds(61));
        // The StartTime parameter is rewritten to the new first run in the same ToString format.
        Assert.Equal(next.ToString(), task.TaskParameters.Single(parameter => parameter.Name == "StartTime").Value);
        // Reads the task's trigger straight from the scheduler by the key built from the task id.
        var trigger = await ((QuartzTaskScheduling)_agent.Resolve<ITaskScheduling>())._scheduler!.GetTrigger(new Quartz.TriggerKey($"schedulerTask_{task.Id}", "sytetorTasks"));
        // A Day period of 1 repeats every 24 hours, and an Hour period of 2 repeats every 2 hours.
        Assert.Equal(TimeSpan.FromHours(hours), ((Quartz.ISimpleTrigger)trigger!).RepeatInterval);
    }

    [Fact]
    public async Task ManualTaskGetsNoSchedule_AndRunsOnlyWhenExecutedNow()
    {
        var task = await CreateAsync(Task(TaskScheduleType.Manual.ToString(), new TaskSchedule()));

        // A manual task has no next execution time, and nothing is published in the first second.
        Assert.Null(task.TaskSchedule.NextExecutionTime);
        Assert.False(await PublishedWithinAsync(TimeSpan.FromSeconds(1)));

        var executed = await _service.ExecuteScheduledTaskNowAsync(_service.Context.MessageFactory.CreateServiceRequest(this, task));

        Assert.True(executed.Data);
        // After ExecuteScheduledTaskNowAsync, a single event for this task is expected within five
        // seconds.
        Assert.True(await PublishedWithinAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(task.Id, Assert.Single(_published).TaskBase.Id);
    }
}
