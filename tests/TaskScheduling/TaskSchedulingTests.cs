using Autofac;
using Quartz.Spi;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Factories;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;
using Sytetor.Backup.Desktop.TaskScheduling;
using Sytetor.Backup.Desktop.TaskScheduling.Components;
using Sytetor.Backup.Desktop.TaskScheduling.Contexts;
using Sytetor.Backup.Desktop.TaskScheduling.Factories;
using Sytetor.Backup.Desktop.TaskScheduling.Jobs;
using Sytetor.Backup.Desktop.TaskScheduling.Services;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.TaskScheduling;

/// <summary>
/// Quartz scheduling through the task scheduling module, registered as the agent's
/// Startup.RegisterTaskScheduling registers it.
/// </summary>
[Collection(AgentHost.Collection)]
public class TaskSchedulingTests : IAsyncLifetime
{
    private readonly RecordingPublisher _publisher = new();
    private IContainer _container = null!;
    private ITaskSchedulingService _service = null!;

    public static void RegisterTaskScheduling(ContainerBuilder builder)
    {
        builder.RegisterType<TaskSchedulingModule>().As<ITaskSchedulingModule>().SingleInstance();
        builder.RegisterType<TaskSchedulingContext>().As<ITaskSchedulingContext>().SingleInstance();
        builder.RegisterType<TaskSchedulingEventFactory>().As<ITaskSchedulingEventFactory>().SingleInstance();
        builder.RegisterType<TaskSchedulingObjectFactory>().As<ITaskSchedulingObjectFactory>().SingleInstance();
        builder.RegisterType<TaskSchedulingMessageFactory>().As<ITaskSchedulingMessageFactory>().SingleInstance();
        builder.RegisterType<TaskSchedulingService>().As<ITaskSchedulingService>().SingleInstance();
        builder.RegisterType<QuartzTaskScheduling>().As<ITaskScheduling>().SingleInstance();
        builder.RegisterType<TaskSchedulingJobFactory>().As<IJobFactory>().SingleInstance();
        builder.RegisterType<EventJob>().AsSelf().SingleInstance();
    }

    public async Task InitializeAsync()
    {
        // The agent makes its databases ready (quartz.db, and quartz.config naming it) before the
        // scheduler starts; each test starts from new ones, as the job store keeps its jobs.
        await (await DataAccess.DataAccessServiceTests.StartAsync()).DisposeAsync();
        var builder = AgentHost.CreateBuilder(_publisher);
        RegisterTaskScheduling(builder);
        _container = builder.Build();
        _service = _container.Resolve<ITaskSchedulingService>();
        Assert.True(await _container.Resolve<ITaskSchedulingModule>().StartAsync("test"));
    }

    public async Task DisposeAsync()
    {
        // The scheduler is the process-wide default one: shut it down so the next test gets a new one.
        var scheduler = ((QuartzTaskScheduling)_container.Resolve<ITaskScheduling>())._scheduler;
        if (scheduler != null) await scheduler.Shutdown();
        _container.Dispose();
    }

    private static TaskBase Task(string scheduleType, TaskSchedule schedule, params (string Name, string Value)[] parameters)
    {
        var task = new TaskBase { Name = "nightly copy", IsEnabled = true, TaskSchedule = schedule };
        task.TaskParameters.Add(new TaskParameter { Name = "TaskScheduleType", Value = scheduleType });
        foreach (var (name, value) in parameters) task.TaskParameters.Add(new TaskParameter { Name = name, Value = value });
        return task;
    }

    private static TaskBase DailyTaskAt(DateTime at) =>
        Task(TaskScheduleType.Daily.ToString(), new TaskSchedule { CronString = $"{at.Second} {at.Minute} {at.Hour} * * ?" });

    private async Task<TaskBase> CreateAsync(TaskBase task)
    {
        var response = await _service.CreateScheduledTaskAsync(_service.Context.MessageFactory.CreateServiceRequest(this, task));
        Assert.True(response.IsSuccessful);
        return response.Data;
    }

    private async Task<bool> PublishedWithinAsync(TimeSpan timeout)
    {
        var until = DateTime.Now + timeout;
        while (DateTime.Now < until && _publisher.Published.IsEmpty) await System.Threading.Tasks.Task.Delay(100);
        return !_publisher.Published.IsEmpty;
    }

    [Fact]
    public async Task ScheduledTaskFiresAtItsTime_AndPublishesItsEvent()
    {
        var at = DateTime.Now.AddSeconds(2);
        var task = await CreateAsync(DailyTaskAt(at));

        Assert.Equal(at.ToString("HH:mm:ss"), task.TaskSchedule.NextExecutionTime!.Value.ToString("HH:mm:ss"));
        Assert.True(await PublishedWithinAsync(TimeSpan.FromSeconds(8)));

        var (published, topic) = Assert.Single(_publisher.Published);
        Assert.Equal(TaskSchedulingTopic.TaskExecutionRequested.ToString(), topic);
        var schedulingEvent = Assert.IsType<TaskSchedulingEvent>(published);
        Assert.Equal(task.Id, schedulingEvent.TaskBase.Id);
        Assert.Equal(at.ToString("HH:mm:ss"), schedulingEvent.TaskBase.TaskSchedule.LastExecutionTime!.Value.ToString("HH:mm:ss"));
    }

    [Fact]
    public async Task RemovedTaskDoesNotFire()
    {
        var task = await CreateAsync(DailyTaskAt(DateTime.Now.AddSeconds(2)));

        var deleted = await _service.DeleteScheduledTaskAsync(_service.Context.MessageFactory.CreateServiceRequest(this, task));

        Assert.True(deleted.Data);
        Assert.Null(task.TaskSchedule.NextExecutionTime);
        Assert.False(await PublishedWithinAsync(TimeSpan.FromSeconds(4)));
    }

    [Fact]
    public async Task PeriodicTaskStartingInThePast_StartsOneMinuteFromNow()
    {
        var task = await CreateAsync(Task(TaskScheduleType.Periodic.ToString(), new TaskSchedule(),
            ("StartTime", DateTime.Now.AddHours(-3).ToString()), ("Period", "1"), ("TaskPeriodicTimeType", TaskPeriodicTimeType.Day.ToString())));

        var next = task.TaskSchedule.NextExecutionTime!.Value;
        Assert.InRange(next, DateTime.Now.AddSeconds(50), DateTime.Now.AddSeconds(61));
        Assert.Equal(next.ToString(), task.TaskParameters.Single(parameter => parameter.Name == "StartTime").Value);
    }

    [Fact]
    public async Task ManualTaskGetsNoSchedule_AndRunsOnlyWhenExecutedNow()
    {
        var task = await CreateAsync(Task(TaskScheduleType.Manual.ToString(), new TaskSchedule()));

        Assert.Null(task.TaskSchedule.NextExecutionTime);
        Assert.False(await PublishedWithinAsync(TimeSpan.FromSeconds(1)));

        var executed = await _service.ExecuteScheduledTaskNowAsync(_service.Context.MessageFactory.CreateServiceRequest(this, task));

        Assert.True(executed.Data);
        Assert.True(await PublishedWithinAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(task.Id, Assert.IsType<TaskSchedulingEvent>(Assert.Single(_publisher.Published).Event).TaskBase.Id);
    }
}
