/*
 * Tests of database backup in the agent's container, each on a new DatabaseBackupAgent that xUnit
 * starts before the test and disposes after it through IAsyncLifetime. Calls that the missing
 * Professional licence refuses go through the service; tasks are created, updated and run through
 * ITaskManager and ITaskRunner instead. Runs, uploads and downloads finish in the background, so
 * several tests poll in 100 ms steps with a bounded number of tries before asserting. The MariaDB
 * and PostgreSQL servers are reached through TestDatabases.Connection, and USN tasks go through
 * the native engine, which finds no SQL Server here.
 */
using System.Diagnostics;
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.DatabaseBackup;

/// <summary>
/// Database backup through DatabaseBackupService and the task manager and runner it hands on to, in the agent's
/// container, against the MariaDB and PostgreSQL test servers and the cloud stand-in.
/// </summary>
[Collection(CoreCollection.Name)]
public class DatabaseBackupServiceTests : IAsyncLifetime
{
    /// <summary>
    /// Set by InitializeAsync before each test.
    /// </summary>
    private DatabaseBackupAgent _agent = null!;
    /// <summary>
    /// Resolved from the current agent's container on each access.
    /// </summary>
    private IDatabaseBackupService Service => _agent.Resolve<IDatabaseBackupService>();
    private ILookupCollection Lookup => _agent.Resolve<ILookupCollection>();
    /// <summary>
    /// Every service call below takes its data wrapped by the service's message factory.
    /// </summary>
    private IServiceRequest<T> Request<T>(T data) => Service.Context.MessageFactory.CreateServiceRequest(this, data);

    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a new database, temp directory
    /// and set of started modules.
    /// </summary>
    public async Task InitializeAsync() => _agent = await DatabaseBackupAgent.StartAsync();

    /// <summary>
    /// Stops the agent's modules and removes its temp directory.
    /// </summary>
    public async Task DisposeAsync() => await _agent.DisposeAsync();

    /// <summary>
    /// A wrong password still gives a successful response whose Data is false; only the unknown
    /// server type fails the response itself.
    /// </summary>
    [Fact]
    public async Task TestConnection_AcceptsTheTestUserAndRefusesAWrongPasswordOrAnUnknownServerType()
    {
        foreach (var serverType in new[] { DatabaseServerType.MySqlServer, DatabaseServerType.Postgre })
        {
            Assert.True((await Service.TestDatabaseConnectionAsync(Request(TestDatabases.Connection(serverType)))).Data);
            Assert.False((await Service.TestDatabaseConnectionAsync(Request(TestDatabases.Connection(serverType, "wrong")))).Data);
        }
        Assert.False((await Service.TestDatabaseConnectionAsync(Request(TestDatabases.Connection(DatabaseServerType.Unknown)))).IsSuccessful);
    }

    [Fact]
    public async Task DatabaseList_NamesTheTestDatabaseAndLeavesOutMariaDbSystemSchemas()
    {
        // The MySqlServer type reaches the MariaDB test server; its system schemas must be
        // filtered out of the list.
        var mariaDb = (await Service.ReadDatabaseListAsync(Request(TestDatabases.Connection(DatabaseServerType.MySqlServer)))).Data.Select(item => item.DatabaseName).ToList();
        Assert.Contains(TestDatabases.Name, mariaDb);
        Assert.DoesNotContain("mysql", mariaDb);
        Assert.DoesNotContain("information_schema", mariaDb);

        // For PostgreSQL, only the test database's presence is checked.
        var postgres = (await Service.ReadDatabaseListAsync(Request(TestDatabases.Connection(DatabaseServerType.Postgre)))).Data;
        Assert.Contains(TestDatabases.Name, postgres.Select(item => item.DatabaseName));
    }

    [Fact]
    public async Task CreateUpdateAndRun_AreRefusedWithoutAProfessionalLicence()
    {
        var connection = TestDatabases.Connection(DatabaseServerType.MySqlServer);
        var created = await Service.CreateDatabaseBackupTaskAsync(Request(new DatabaseBackupTaskCreateRequestData
        {
            TaskName = "refused", ServerType = DatabaseServerType.MySqlServer, ServerAddress = connection.ServerAddress,
            UserName = connection.UserName, Password = connection.Password, DatabaseList = [TestDatabases.Name], ScheduleType = TaskScheduleType.Manual
        }));
        // Without a Professional licence, the service refuses the create with "Inappropriate
        // license type." and stores nothing.
        Assert.False(created.IsSuccessful);
        Assert.Contains("Inappropriate license type.", created.Exception.Message);
        Assert.Empty((await Service.GetDatabaseBackupTasksAsync(Request(false))).Data);

        // Creating the task through the task manager avoids the licence check, so update and run
        // have a task to be refused on.
        var task = await _agent.CreateTaskAsync(DatabaseServerType.MySqlServer, TestDatabases.Name);
        var updated = await Service.UpdateDatabaseBackupTaskAsync(Request(new DatabaseBackupTaskUpdateRequestData { Id = task.Id, TaskName = "renamed" }));
        Assert.Contains("Inappropriate license type.", updated.Exception.Message);
        var run = await Service.RunDatabaseBackupTaskAsync(Request(task.Id));
        Assert.Contains("Inappropriate license type.", run.Exception.Message);
    }

    [Fact]
    public async Task Task_IsCreatedInTheCloudReadUpdatedAndDeleted()
    {
        // A monitored folder that the temp directory's path only starts with does not hold the temp directory.
        var beside = Directory.CreateDirectory(_agent.TempDirectory[..^1]).FullName;
        // For a temp directory such as /tmp/dbbackup-abc123, beside is /tmp/dbbackup-abc12. It
        // must be accepted as a monitored folder, and the task creation below, which uses the temp
        // directory, must still succeed.
        var folders = _agent.Resolve<IFolderBackupService>();
        Assert.True((await folders.AddAsync(Request(folders.Context.ObjectFactory.CreateAddFolderRequest(beside, Path.GetFileName(beside), AssetOrigin.LocalUser, false, null!, false, ActivityFireType.Manual)))).IsSuccessful);
        var task = await _agent.CreateTaskAsync(DatabaseServerType.MySqlServer, TestDatabases.Name);
        // The item and its task base each have a cloud id: the cloud task is fetched by the item's
        // id and must point back to the base's id.
        var cloudTask = await _agent.Resolve<IDatabaseBackupApiClient>().GetDatabaseBackupTaskAsync(task.CloudId);
        Assert.Equal(task.Task.CloudId, cloudTask.TaskBaseCloudId);

        var read = (await Service.GetDatabaseBackupTaskAsync(Request(task.Id))).Data;
        Assert.Equal("nightly MySqlServer", read.TaskName);
        Assert.Equal(TestDatabases.Name, Assert.Single(read.DatabaseList).DatabaseName);

        var connection = TestDatabases.Connection(DatabaseServerType.MySqlServer);
        // The update goes through the task manager because the service refuses updates without the
        // licence.
        await _agent.Resolve<ITaskManager>().UpdateTaskAsync(new DatabaseBackupTaskUpdateRequestData
        {
            Id = task.Id, TaskName = "weekly", ServerAddress = connection.ServerAddress, UserName = connection.UserName,
            Password = connection.Password, DatabaseList = [TestDatabases.Name], ScheduleType = TaskScheduleType.Manual,
            StartTime = DateTime.Now, BackupTempDirectory = _agent.TempDirectory
        });
        Assert.Equal("weekly", Assert.Single((await Service.GetDatabaseBackupTasksAsync(Request(false))).Data).TaskName);

        // Deleting reports true and leaves no task in the list.
        Assert.True((await Service.DeleteDatabaseBackupTaskAsync(Request(task.Id))).Data);
        Assert.Empty((await Service.GetDatabaseBackupTasksAsync(Request(false))).Data);
        // The agent's disposal removes only its own temp directory, so the sibling folder is
        // removed here.
        Directory.Delete(beside);
    }

    [Theory]
    [InlineData(DatabaseServerType.MySqlServer)]
    [InlineData(DatabaseServerType.Postgre)]
    public async Task Run_DumpsVersionsAndUploadsTheDatabase_HistoryShowsIt(DatabaseServerType serverType)
    {
        // The test runs once against each server type.
        var task = await _agent.CreateTaskAsync(serverType, TestDatabases.Name);

        // RunAsync reports whether the run started, and polls for up to 300 × 100 ms for the
        // runner to have no database task left running.
        Assert.True(await _agent.RunAsync(task));

        var history = (await Service.GetDatabaseBackupTaskHistoryAsync(Request(new DatabaseBackupTaskHistoryRequest
        {
            DatabaseBackupTaskId = task.Id, PaginationRequest = new PaginationRequest()
        }))).Data;
        // One history entry is made, for the one database in the task.
        var backup = Assert.Single(history.Objects);
        Assert.Equal(TestDatabases.Name, backup.DatabaseName);
        // The server's other databases are listed with the task, not backed up.
        var item = Assert.Single(await _agent.Resolve<ITaskManager>().GetDatabaseBackupItemsAsync(task.Id), item => item.IsBackupEnabled);
        // Of the task's items, only the backed-up one is checked, and it must carry the Successful
        // status lookup.
        Assert.Equal(Lookup.DatabaseBackupStatusSuccessful.Id, item.StatusTypeId);
        var status = (await Service.GetDatabaseBackupItemsStatusAsync(Request<long?>(task.Id))).Data;
        Assert.Equal(DatabaseBackupStatus.Successful, Assert.Single(status, itemStatus => itemStatus.DatabaseName == TestDatabases.Name).Status);

        // The cloud lists the database with its uploaded version, and the version downloads back as the dump.
        var cloudList = await Service.GetDatabaseBackupItemListFromCloudAsync(Request(new DatabaseBackupItemRequest
        {
            SearchWord = TestDatabases.Name, PaginationRequest = new PaginationRequest()
        }));
        // On failure, the response's exception becomes the assertion message.
        Assert.True(cloudList.IsSuccessful, cloudList.Exception?.ToString());
        var cloudItems = cloudList.Data.Objects;
        // The cloud list has to hold the item under the same cloud id the local item carries.
        Assert.Equal(TestDatabases.Name, Assert.Single(cloudItems, cloudItem => cloudItem.Id == item.CloudId).DatabaseName);
        // versions starts null, so the loop condition holds on the first pass.
        IServiceResponse<IEnumerable<Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileVersion>> versions = null!;
        // The version list is asked for up to 100 times, 100 ms apart, until it holds a version.
        for (var wait = 0; wait < 100 && versions?.Data?.Any() != true; wait++, await Task.Delay(100))
            versions = await Service.GetDatabaseBackupItemVersionListAsync(Request(item.CloudId));
        Assert.True(versions.IsSuccessful, versions.Exception?.ToString());
        var version = Assert.Single(versions.Data);
        // The local dump has to contain a value from the test database.
        Assert.Contains("Grace Hopper", await ReadDumpAsync(item.BackupFile.Path));
        var downloads = Directory.CreateDirectory(Path.Join(_agent.TempDirectory, "downloads")).FullName;
        // The version number is narrowed to int for the download request.
        Assert.True((await Service.DownloadDatabasesAsync(Request(new DatabaseBackupDownloadRequestData
        {
            DownloadFolder = downloads, Databases = [new DatabaseBackupDownloadItemInfo { DatabaseBackupItemCloudId = item.CloudId, VersionNumber = (int)version.VersionNumber!.Value }]
        }))).Data);
        var downloaded = Path.Join(downloads, item.BackupFile.Name);
        // The downloaded file may appear after the call returns, so the test waits up to 100 × 100
        // ms for it.
        for (var wait = 0; wait < 100 && !System.IO.File.Exists(downloaded); wait++) await Task.Delay(100);
        // Both files are read once they are released and must match byte for byte.
        Assert.Equal(await ReadWhenReleasedAsync(item.BackupFile.Path), await ReadWhenReleasedAsync(downloaded));
    }

    [Fact]
    public async Task Cancel_StopsARunningTask_AndRefusesATaskThatIsNotRunning()
    {
        var task = await _agent.CreateTaskAsync(DatabaseServerType.MySqlServer, TestDatabases.Name);
        // A task that is not running cannot be cancelled.
        Assert.False((await Service.CancelDatabaseBackupTaskAsync(Request(task.Id))).IsSuccessful);

        // The runner is called directly instead of through RunAsync, so the cancel request comes
        // without waiting for the run to end.
        Assert.True(await _agent.Resolve<ITaskRunner>().RunDatabaseBackupTaskAsync(task));
        var cancelled = await Service.CancelDatabaseBackupTaskAsync(Request(task.Id));
        Assert.True(cancelled.Data, cancelled.Exception?.ToString());

        // After the cancel, the runner lists no running task.
        Assert.Empty(_agent.Resolve<ITaskRunner>().GetRunningDatabaseBackupTasks());
        var taskBase = await _agent.Resolve<IDataEntityRepository<TaskBase, long>>().GetAsync(task.TaskId);
        // The task base's status becomes the Cancelled lookup.
        Assert.Equal(Lookup.DatabaseBackupStatusCancelled.Id, taskBase.StatusTypeId);
    }

    [Fact]
    public async Task Run_TaskWithNoDatabaseToBackUpIsRefused()
    {
        var manager = _agent.Resolve<ITaskManager>();
        var task = await _agent.CreateTaskAsync(DatabaseServerType.MySqlServer, TestDatabases.Name);
        var item = Assert.Single(await manager.GetDatabaseBackupItemsAsync(task.Id));
        item.IsBackupEnabled = false;
        // Turning off the task's only item leaves the run with nothing to back up.
        await manager.UpdateDatabaseBackupItemAsync(item);

        // The run is refused, and the refusal is logged.
        Assert.False(await _agent.RunAsync(task));
        Assert.Contains(_agent.Agent.Log, line => line.Contains("No database to backup!"));
    }

    [Fact]
    public async Task Schedule_OfACronTaskGivesItsNextRunTime_AnInvalidCronStringCreatesNoTask()
    {
        // "at three" is not a cron expression, so the scheduler refuses it.
        var connection = TestDatabases.Connection(DatabaseServerType.MySqlServer);
        var request = new DatabaseBackupTaskCreateRequestData
        {
            TaskName = "at three", ServerType = DatabaseServerType.MySqlServer, ServerAddress = connection.ServerAddress,
            UserName = connection.UserName, Password = connection.Password, DatabaseList = [TestDatabases.Name],
            TaskSchedulingEnabled = true, ScheduleType = TaskScheduleType.Cron, CronString = "at three", StartTime = DateTime.Now,
            BackupTempDirectory = _agent.TempDirectory
        };
        // The scheduler refuses the cron string: the creation reports null and leaves no task.
        Assert.Null(await _agent.Resolve<ITaskManager>().CreateTaskAsync(request));
        // The refused creation leaves no task behind.
        Assert.Empty((await Service.GetDatabaseBackupTasksAsync(Request(false))).Data);

        // In the scheduler's cron format (seconds, minutes, hours, day of month, month, day of
        // week), this means 03:00:00 every day.
        request.CronString = "0 0 3 * * ?";
        await _agent.Resolve<ITaskManager>().CreateTaskAsync(request);

        var nextThree = DateTime.Today.AddHours(3);
        // At 10:00, the next run is tomorrow at 03:00; at 02:00, it is today at 03:00.
        if (nextThree <= DateTime.Now) nextThree = nextThree.AddDays(1);
        Assert.Equal(nextThree, Assert.Single((await Service.GetDatabaseBackupTasksAsync(Request(false))).Data).NextExecutionTime);
    }

    [Fact]
    public async Task UsnTask_IsCreatedReadRunThroughTheNativeEngineAndDeleted_StatusListsItsItems_DeletedListedOnlyWhenAsked()
    {
        // USN tasks have their own service, with two databases on the local server.
        var usn = _agent.Resolve<IUsnDatabaseBackupService>();
        var created = await usn.CreateUsnDbBackupTaskAsync(Request(new DatabaseBackupTaskCreateRequestData
        {
            TaskName = "usn", ServerType = DatabaseServerType.MsSqlServerUSN, ServerAddress = "localhost", DatabaseList = ["sales", "stock"],
            ScheduleType = TaskScheduleType.Manual, StartTime = DateTime.Now, BackupTempDirectory = _agent.TempDirectory
        }));
        Assert.True(created.IsSuccessful, created.Exception?.ToString());

        var read = (await usn.GetUsnDbBackupTaskAsync(Request(created.Data.Id))).Data;
        Assert.Equal("usn", read.TaskName);
        Assert.Single((await usn.GetUsnDbBackupTaskListAsync(Request(false))).Data);
        var status = (await usn.GetUsnDatabaseBackupItemsStatusAsync(Request<long?>(created.Data.Id))).Data;
        // The order of the status list is not fixed, so the names are sorted before comparing.
        Assert.Equal(["sales", "stock"], status.Select(item => item.DatabaseName).Order());

        // The run asks the native engine for the machine's SQL Server instances: its stand-in has none, so the run is refused.
        var task = await _agent.Resolve<USNTaskManager>().GetDatabaseBackupTaskAsync(created.Data.Id);
        // The run has to fail because the native engine finds no local SQL Server instance.
        Assert.False(await _agent.RunAsync(task));
        Assert.Contains(_agent.Agent.Log, line => line.Contains("No local SQL Server instances were discovered"));

        // Afterwards, the list without deleted tasks is empty, while Request(true) still lists the
        // deleted task.
        Assert.True((await usn.DeleteUsnDbBackupTaskAsync(Request(created.Data.Id))).Data);
        Assert.Empty((await usn.GetUsnDbBackupTaskListAsync(Request(false))).Data);
        Assert.Equal("usn", Assert.Single((await usn.GetUsnDbBackupTaskListAsync(Request(true))).Data).TaskName);
    }

    [Fact]
    public async Task UsnVssAttachRestore_RefusedByTheNativeEngine_FailsTheOrder()
    {
        // An empty .meta file gives the restore item a path that exists.
        var metaPath = Path.Join(_agent.TempDirectory, "sales.meta");
        await System.IO.File.WriteAllTextAsync(metaPath, "");
        var restoreManager = _agent.Resolve<IUsnRestoreManager>();

        // The native engine's stand-in has no SQL Server VSS writer, so it refuses to submit the restore.
        await Assert.ThrowsAnyAsync<Exception>(() => restoreManager.Restore(new UsnRestoreOrder
        {
            Type = UsnRestoreOrderType.VssBrowse, Items = [new UsnRestoreItem { MetaPath = metaPath }]
        }));

        // The restore order is stored even though it fails, and its status is set to Fail.
        Assert.Equal(RestoreOrderStatus.Fail, Assert.Single(await _agent.Resolve<IDataEntityRepository<RestoreOrder, long>>().GetAllAsync()).Status);
        // A failed restore leaves no restore in progress.
        Assert.False(restoreManager.IsRestoreInProgress());
    }

    [Fact]
    public async Task UsnAttachRestore_WhoseEveryItemFailsToAttach_FailsTheOrder()
    {
        // Empty data and log files named after the database give the attach step files to work on.
        var mdfPath = Path.Join(_agent.TempDirectory, "sales.mdf");
        await System.IO.File.WriteAllTextAsync(mdfPath, "");
        await System.IO.File.WriteAllTextAsync(Path.Join(_agent.TempDirectory, "sales_log.ldf"), "");
        var restoreManager = _agent.Resolve<IUsnRestoreManager>();

        // No SQL Server answers on this address, so the files cannot be attached.
        await Assert.ThrowsAnyAsync<Exception>(() => restoreManager.Restore(new UsnRestoreOrder
        {
            Type = UsnRestoreOrderType.Browse, ServerAddress = "127.0.0.1,1", Items = [new UsnRestoreItem { MdfPath = mdfPath }]
        }));

        // When every item fails to attach, the whole order is marked Fail.
        Assert.Equal(RestoreOrderStatus.Fail, Assert.Single(await _agent.Resolve<IDataEntityRepository<RestoreOrder, long>>().GetAllAsync()).Status);
        Assert.False(restoreManager.IsRestoreInProgress());
    }

    [Fact]
    public async Task Module_ThatIsNotRunning_LeavesTheServiceStoppedOnAStatusChangeToARunStatus()
    {
        // The module is initialised but not started, so its status is not Running.
        var module = _agent.Resolve<IDatabaseBackupModule>();
        await module.InitializeAsync(this);
        Assert.NotEqual(ModuleStatus.Running, module.Status);
        // Signed in with an active installation and its key, as when the service is started.
        var runtime = _agent.Resolve<IRuntimeInfo>();
        // The runtime is set to signed in with an active installation, as when the service is
        // started.
        runtime.AuthenticationStatus = CloudServiceAuthenticationStatus.Authenticated;
        runtime.ActiveInstallation = new Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Installation { CloudId = 7 };

        // The event carries a status change from Running to FileSynchronizationInProgress.
        await _agent.Resolve<IEventBus>().PublishAsync(new ApplicationStatusChangedEvent { OldValue = ApplicationStatus.Running, NewValue = ApplicationStatus.FileSynchronizationInProgress },
                                                      ApplicationStatusChangedEvent.TopicKey.ToString());
        // Event handling may run asynchronously, so the test waits 3 seconds before checking that
        // the service was not started.
        await Task.Delay(3000);
        Assert.NotEqual(ComponentStatus.Running, Service.Status);
    }

    [Fact]
    public async Task History_OfSevenDaysOrMoreIsCleared_NewerHistoryStays()
    {
        var task = await _agent.CreateTaskAsync(DatabaseServerType.MySqlServer, TestDatabases.Name);
        var item = Assert.Single(await _agent.Resolve<ITaskManager>().GetDatabaseBackupItemsAsync(task.Id));
        var histories = _agent.Resolve<IDataEntityRepository<DbBackupHistory, long>>();
        // One entry is eight days old and one is a day old.
        await histories.CreateAsync(new DbBackupHistory { DatabaseBackupItemId = item.Id, RowStatusTypeId = item.StatusTypeId, StartTime = DateTime.Now.AddDays(-8), Description = "old" });
        await histories.CreateAsync(new DbBackupHistory { DatabaseBackupItemId = item.Id, RowStatusTypeId = item.StatusTypeId, StartTime = DateTime.Now.AddDays(-1), Description = "recent" });

        await _agent.Resolve<ITaskManager>().ClearOutdatedHistory();

        // Only the one-day-old entry stays after the clearing.
        Assert.Equal("recent", Assert.Single(await histories.GetAllAsync()).Description);
    }

    /// <summary>The file's bytes once the agent's uploader or downloader has let go of it.</summary>
    private static async Task<byte[]> ReadWhenReleasedAsync(string path)
    {
        // Reading is retried every 100 ms while the file is locked. The filter lets the
        // IOException escape once wait reaches 100, so the loop gives up after 101 tries.
        for (var wait = 0; ; wait++, await Task.Delay(100))
            try { return await System.IO.File.ReadAllBytesAsync(path); }
            catch (IOException) when (wait < 100) { }
    }

    /// <summary>The dump as SQL text: MariaDB's is SQL; pg_restore turns PostgreSQL's custom archive back into SQL.</summary>
    private static async Task<string> ReadDumpAsync(string path)
    {
        // Files that do not end in .pgsql are MariaDB dumps, read as UTF-8 text.
        if (!path.EndsWith(".pgsql")) return System.Text.Encoding.UTF8.GetString(await ReadWhenReleasedAsync(path));
        // pg_restore with -f - writes the restored SQL to standard output.
        var restore = Process.Start(new ProcessStartInfo("pg_restore", ["-f", "-", path]) { RedirectStandardOutput = true })!;
        // Standard output is read to the end before waiting for the exit, so a full pipe cannot
        // block pg_restore.
        var sql = await restore.StandardOutput.ReadToEndAsync();
        await restore.WaitForExitAsync();
        return sql;
    }
}
