using Autofac;
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Tests.Share;
using DataConfiguration = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Configuration;

namespace Sytetor.Backup.Desktop.Tests.DatabaseBackup;

/// <summary>
/// The agent's container (<see cref="StartupContainer"/>) as it stands after a first start of a signed-in, installed
/// agent: a new workspace database, the application manager initialised, the encryption key registered in the cloud
/// stand-in, the SQL backup folder set, and the modules a database backup runs through started (version management,
/// synchronization, task scheduling, and the folder backup service the temp folder is checked against). The database
/// backup module itself needs a Professional licence, which the licence stand-in never gives: its jobs are reached
/// through the classes the service hands on to.
/// </summary>
public sealed class DatabaseBackupAgent : IAsyncDisposable
{
    public StartupContainer Agent { get; private set; } = null!;
    public string TempDirectory { get; } = Directory.CreateTempSubdirectory("dbbackup-").FullName;

    public T Resolve<T>() where T : notnull => Agent.Resolve<T>();

    public static async Task<DatabaseBackupAgent> StartAsync()
    {
        var host = new DatabaseBackupAgent();
        CoreContainer.DeleteDatabases();
        var agent = host.Agent = new StartupContainer();
        var dataAccess = agent.Resolve<IDataAccessService>();
        var ensured = await dataAccess.EnsureDatabaseAsync(dataAccess.Context.MessageFactory.CreateServiceRequest(host));
        if (!ensured.IsSuccessful) Console.Error.WriteLine(string.Join("\n", agent.Log.Where(line => line.StartsWith("Warning") || line.StartsWith("Error"))));
        ensured.ThrowIfFailedOrNot(true);
        await agent.Resolve<IApplicationManagerModule>().InitializeAsync(host);

        // The active installation, as installing the agent leaves it.
        await using (var database = agent.Resolve<Sytetor.Backup.Desktop.DataAccess.DatabaseContext.DefaultDbContext>())
        {
            var installation = new Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Installation { CloudId = 7, User = CloudStandIn.User, LocalUserName = Environment.UserName };
            database.Add(installation);
            await database.SaveChangesAsync();
            database.Add(new DataConfiguration { Key = "Global:ClientPolicy:ActiveInstallationId", Value = installation.Id.ToString(), DataType = "Int64" });
            await database.SaveChangesAsync();
        }
        await CloudHost.SignInAsync(agent.Container);
        var runtime = agent.Resolve<IRuntimeInfo>();
        runtime.CloudServiceStatus = CloudServiceStatus.Online;
        runtime.QuotaStatus = CloudServiceQuotaStatus.Ok;
        runtime.HasEncryptionKey = await agent.Resolve<IKeyManager>().RecoverOrRegisterKeyAsync();
        await runtime.Application.ChangeStatusAsync(new ApplicationStatusChangeRequest { NewStatus = ApplicationStatus.Running }, () => Task.FromResult(true));
        // The user's setting of where SQL backups are kept.
        ((ClientPolicy)agent.Resolve<IGlobalConfiguration>().ClientPolicy).SqlBackupDirectoryPath = Path.Join(host.TempDirectory, "sql");

        foreach (IModule module in new IModule[] { agent.Resolve<IVersionManagementModule>(), agent.Resolve<ISynchronizationModule>(), agent.Resolve<ITaskSchedulingModule>() })
        {
            await module.InitializeAsync(host);
            await module.StartAsync(host);
        }
        var folders = agent.Resolve<IFolderBackupService>();
        (await folders.StartAsync(folders.Context.MessageFactory.CreateServiceRequest(host))).ThrowIfFailedOrNot(true);
        return host;
    }

    /// <summary>A manual task of the test database, created as the service hands a create request on.</summary>
    public async Task<DatabaseBackupTask> CreateTaskAsync(DatabaseServerType serverType, params string[] databaseNames)
    {
        var connection = TestDatabases.Connection(serverType);
        var manager = Resolve<ITaskManager>();
        var taskBase = await manager.CreateTaskAsync(new DatabaseBackupTaskCreateRequestData
        {
            TaskName = $"nightly {serverType}", ServerType = serverType, ServerAddress = connection.ServerAddress,
            UserName = connection.UserName, Password = connection.Password, DatabaseList = databaseNames.ToList(),
            ScheduleType = TaskScheduleType.Manual, StartTime = DateTime.Now, BackupTempDirectory = TempDirectory
        });
        return await manager.GetDatabaseBackupTaskByTaskBaseIdAsync(taskBase.Id);
    }

    /// <summary>Runs the task and waits until its run has ended.</summary>
    public async Task<bool> RunAsync(DatabaseBackupTask task)
    {
        var runner = Resolve<ITaskRunner>();
        var started = await runner.RunDatabaseBackupTaskAsync(task);
        for (var wait = 0; wait < 300 && runner.GetRunningDatabaseBackupTasks().Any(); wait++) await Task.Delay(100);
        return started;
    }

    public async ValueTask DisposeAsync()
    {
        var folders = Resolve<IFolderBackupService>();
        await folders.StopAsync(folders.Context.MessageFactory.CreateServiceRequest(this));
        // The modules started above are stopped too, so none of their work reaches the next agent's database.
        foreach (IModule module in new IModule[] { Resolve<ITaskSchedulingModule>(), Resolve<ISynchronizationModule>(), Resolve<IVersionManagementModule>() })
            await module.StopAsync(this);
        Agent.Dispose();
        Directory.Delete(TempDirectory, true);
    }
}
