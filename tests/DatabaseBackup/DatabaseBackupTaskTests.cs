using System.Collections.Concurrent;
using System.Reflection;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.TypeMappings;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Lookup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Sytetor.Backup.Desktop.Tests.Communication;
using Xunit;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Tests.DatabaseBackup;

/// <summary>
/// The service, task runner and task manager as RegisterDatabaseBackupModule registers them, over the
/// test host; the services of other modules answer with defaults, and the cloud client records
/// what it is asked.
/// </summary>
[Collection(CoreCollection.Name)]
public class DatabaseBackupTaskTests : IDisposable
{
    private readonly DatabaseBackupTestHost _host = new(builder =>
    {
        builder.RegisterInstance<ILoggerFactory>(new LoggerFactory([new ErrorRecorder()]));
        builder.Register(_ => new AutoMapper.MapperConfiguration(config => config.AddProfile<InteroperabilityTypeMappingProfile>()).CreateMapper()).As<AutoMapper.IMapper>().SingleInstance();
        builder.RegisterType<TaskManager>().As<ITaskManager>().SingleInstance();
        builder.RegisterType<USNTaskManager>().SingleInstance();
        builder.RegisterType<TaskRunner>().As<ITaskRunner>().SingleInstance();
        builder.RegisterType<DatabaseBackupService>().As<IDatabaseBackupService>().SingleInstance();
        builder.RegisterInstance(DispatchProxy.Create<IConsumer<TaskSchedulingEvent>, CloudStandIn.Answers>()).As<IConsumer<TaskSchedulingEvent>>().ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<IConsumer<SynchronizationEvent>, CloudStandIn.Answers>()).As<IConsumer<SynchronizationEvent>>().ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<IConsumer<DownloadEvent>, CloudStandIn.Answers>()).As<IConsumer<DownloadEvent>>().ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<IConsumer<ApplicationStatusChangedEvent>, CloudStandIn.Answers>()).As<IConsumer<ApplicationStatusChangedEvent>>().ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<IDatabaseBackupApiClient, RecordingAnswers>()).As<IDatabaseBackupApiClient>().ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<ITaskSchedulingService, CloudStandIn.Answers>()).As<ITaskSchedulingService>().ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<IFileService, CloudStandIn.Answers>()).As<IFileService>().ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<IVersionManagementService, RecordingAnswers>()).As<IVersionManagementService>().ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<IFileUploadService, CloudStandIn.Answers>()).As<IFileUploadService>().ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<IExceptionProcessor<File>, CloudStandIn.Answers>()).As<IExceptionProcessor<File>>().ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<IDatabaseBackupFileApiClient, CloudStandIn.Answers>()).As<IDatabaseBackupFileApiClient>().ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<IUsnFileApiClient, CloudStandIn.Answers>()).As<IUsnFileApiClient>().ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<IUsnVersionApiClient, CloudStandIn.Answers>()).As<IUsnVersionApiClient>().ExternallyOwned();
    });

    public DatabaseBackupTaskTests()
    {
        Sytetor.Backup.Desktop.Interoperability.Domains.Common.IRuntimeInfo.SetCentralLoggerS(Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance);
        var lookups = _host.Container.Resolve<IDataEntityRepository<Lookup, long>>();
        foreach (var status in Enum.GetValues<DatabaseBackupStatus>())
            lookups.CreateAsync(new Lookup { Name = status.ToString(), EnumerationKey = status.ToString(), Value = ((int)status).ToString(), GroupId = (int)LookupGroup.TaskStatus }).Wait();
        foreach (var serverType in Enum.GetValues<DatabaseServerType>())
            lookups.CreateAsync(new Lookup { Name = serverType.ToString(), EnumerationKey = serverType.ToString(), Value = ((int)serverType).ToString(), GroupId = (int)LookupGroup.DatabaseServerType }).Wait();
        ((ClientPolicy)_host.Container.Resolve<IGlobalConfiguration>().ClientPolicy).SqlBackupDirectoryPath = Path.Join(Path.GetTempPath(), "sytetor-sql-backups");
    }

    [Fact]
    public async Task Run_DumpsTheDatabaseAndHandsTheFileToVersioning_ThenRecordsHistory()
    {
        var task = await AddMariaDbTaskAsync(TestDatabases.Name);
        task.BackupTempDirectory = Directory.CreateTempSubdirectory("sytetor-run-").FullName;
        task.Task.TaskSchedule = new TaskSchedule();
        // The cloud accepts the items for this run.
        RecordingAnswers.Replies[nameof(IDatabaseBackupApiClient.PrepareDatabaseBackupItemsAsync)] = Task.FromResult(true);

        Assert.True(await _host.Container.Resolve<ITaskRunner>().RunDatabaseBackupTaskAsync(task));

        var histories = _host.Container.Resolve<IDataEntityRepository<DbBackupHistory, long>>();
        for (var wait = 0; wait < 300 && !(await histories.GetAllAsync()).Any(); wait++) await Task.Delay(100);
        Assert.Single(await histories.GetAllAsync());

        var versionedFile = (File)((dynamic)RecordingAnswers.LastArguments[nameof(IVersionManagementService.CreateVersionAsync)]![0]!).Data;
        Assert.StartsWith(task.BackupTempDirectory, versionedFile.Path);
        Assert.Contains("Grace Hopper", await System.IO.File.ReadAllTextAsync(versionedFile.Path));
    }

    private async Task<DatabaseBackupTask> AddMariaDbTaskAsync(params string[] databaseNames)
    {
        var lookup = _host.Container.Resolve<Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility.ILookupCollection>();
        var taskBase = await _host.Container.Resolve<IDataEntityRepository<TaskBase, long>>().CreateAsync(new TaskBase { Name = "nightly", IsEnabled = true, StatusType = lookup.DatabaseBackupStatusCreated });
        var task = await _host.Container.Resolve<IDataEntityRepository<DatabaseBackupTask, long>>().CreateAsync(new DatabaseBackupTask
        {
            Task = taskBase, TaskId = taskBase.Id, ServerType = lookup.DatabaseServerTypeMySql, ServerTypeId = lookup.DatabaseServerTypeMySql.Id,
            ServerAddress = TestDatabases.MariaDbAddress, UserName = TestDatabases.User, Password = TestDatabases.Password,
            StatusType = lookup.DatabaseBackupStatusCreated, StatusTypeId = lookup.DatabaseBackupStatusCreated.Id, CompletedAndTotal = "0/0"
        });
        foreach (var name in databaseNames)
            await _host.Container.Resolve<IDataEntityRepository<DatabaseBackupItem, long>>().CreateAsync(new DatabaseBackupItem
            {
                DatabaseBackupTask = task, DatabaseBackupTaskId = task.Id, DbName = name, IsBackupEnabled = true,
                StatusType = lookup.DatabaseBackupStatusCreated, StatusTypeId = lookup.DatabaseBackupStatusCreated.Id
            });
        return task;
    }

    [Fact]
    public async Task Run_TaskWithNoDatabasesIsRefusedBeforeTheCloudIsAsked()
    {
        var runner = _host.Container.Resolve<ITaskRunner>();

        Assert.False(await runner.RunDatabaseBackupTaskAsync(await AddMariaDbTaskAsync()));
        Assert.Equal("No database to backup!", Assert.Single(ErrorRecorder.Errors).Message);
        Assert.DoesNotContain(nameof(IDatabaseBackupApiClient.PrepareDatabaseBackupItemsAsync), RecordingAnswers.Calls);

        // The same task with a database goes on to prepare its items in the cloud (which, answering
        // with defaults here, refuses).
        Assert.False(await runner.RunDatabaseBackupTaskAsync(await AddMariaDbTaskAsync(TestDatabases.Name)));
        Assert.Contains(nameof(IDatabaseBackupApiClient.PrepareDatabaseBackupItemsAsync), RecordingAnswers.Calls);
    }

    [Fact]
    public async Task OverallStatus_IsSuccessfulWhenEveryDatabaseSucceeded_FailedWhenOneFailed()
    {
        var lookup = _host.Container.Resolve<Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility.ILookupCollection>();
        var manager = _host.Container.Resolve<ITaskManager>();
        var task = await AddMariaDbTaskAsync("sales", "stock");
        task.Task.TaskSchedule = new TaskSchedule();
        var items = (await manager.GetDatabaseBackupItemsAsync(task.Id)).ToList();
        items.ForEach(item => item.StatusTypeId = lookup.DatabaseBackupStatusSuccessful.Id);

        await manager.CheckOverallTaskStatusAsync(task.Id);
        Assert.Equal(lookup.DatabaseBackupStatusSuccessful.Id, task.StatusTypeId);

        items[1].StatusTypeId = lookup.DatabaseBackupStatusFailed.Id;
        await manager.CheckOverallTaskStatusAsync(task.Id);
        Assert.Equal(lookup.DatabaseBackupStatusFailed.Id, task.StatusTypeId);
    }

    [Fact]
    public async Task History_OfSevenDaysOrMoreIsCleared_NewerHistoryStays()
    {
        var histories = _host.Container.Resolve<IDataEntityRepository<DbBackupHistory, long>>();
        await histories.CreateAsync(new DbBackupHistory { StartTime = DateTime.Now.AddDays(-8), Description = "old" });
        await histories.CreateAsync(new DbBackupHistory { StartTime = DateTime.Now.AddDays(-1), Description = "recent" });

        await _host.Container.Resolve<ITaskManager>().ClearOutdatedHistory();

        Assert.Equal("recent", Assert.Single(await histories.GetAllAsync()).Description);
    }

    [Fact]
    public async Task TasksAndTheirHistory_AreListedThroughTheService()
    {
        var service = _host.Container.Resolve<IDatabaseBackupService>();
        var task = await AddMariaDbTaskAsync(TestDatabases.Name);
        var item = Assert.Single(await _host.Container.Resolve<ITaskManager>().GetDatabaseBackupItemsAsync(task.Id));
        await _host.Container.Resolve<IDataEntityRepository<DbBackupHistory, long>>().CreateAsync(new DbBackupHistory
        {
            DatabaseBackupItem = item, DatabaseBackupItemId = item.Id, StartTime = DateTime.Now, Length = 2048, StatusType = item.StatusType
        });

        var tasks = await service.GetDatabaseBackupTasksAsync(service.Context.MessageFactory.CreateServiceRequest(this, false));
        Assert.Equal("nightly", Assert.Single(tasks.Data).TaskName);

        var history = await service.GetDatabaseBackupTaskHistoryAsync(service.Context.MessageFactory.CreateServiceRequest(this,
            new DatabaseBackupTaskHistoryRequest { DatabaseBackupTaskId = task.Id, PaginationRequest = new PaginationRequest() }));
        Assert.Equal(TestDatabases.Name, Assert.Single(history.Data.Objects).DatabaseName);
    }

    [Fact]
    public async Task CreateTask_IsRefusedWithoutAProfessionalLicence()
    {
        var service = _host.Container.Resolve<IDatabaseBackupService>();

        var response = await service.CreateDatabaseBackupTaskAsync(service.Context.MessageFactory.CreateServiceRequest(this, new DatabaseBackupTaskCreateRequestData
        {
            TaskName = "nightly", ServerType = DatabaseServerType.MySqlServer, ServerAddress = TestDatabases.MariaDbAddress,
            UserName = TestDatabases.User, Password = TestDatabases.Password, DatabaseList = [TestDatabases.Name], ScheduleType = TaskScheduleType.Manual
        }));

        Assert.False(response.IsSuccessful);
        Assert.Contains("Inappropriate license type.", response.Exception.Message);
        Assert.Empty(await _host.Container.Resolve<IDataEntityRepository<DatabaseBackupTask, long>>().GetAllAsync());
    }

    public void Dispose()
    {
        RecordingAnswers.Calls.Clear();
        RecordingAnswers.LastArguments.Clear();
        RecordingAnswers.Replies.Clear();
        ErrorRecorder.Errors.Clear();
        _host.Dispose();
    }

    /// <summary>Keeps the exceptions the components log.</summary>
    public sealed class ErrorRecorder : ILoggerProvider, ILogger
    {
        public static readonly ConcurrentQueue<Exception> Errors = new();
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (exception is not null) Errors.Enqueue(exception);
        }
        public void Dispose() { }
    }

    public class RecordingAnswers : CloudStandIn.Answers
    {
        public static readonly ConcurrentBag<string> Calls = [];
        public static readonly ConcurrentDictionary<string, object?[]?> LastArguments = new();
        public static readonly ConcurrentDictionary<string, object> Replies = new();

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            Calls.Add(method!.Name);
            LastArguments[method.Name] = args;
            return Replies.TryGetValue(method.Name, out var reply) ? reply : base.Invoke(method, args);
        }
    }
}
