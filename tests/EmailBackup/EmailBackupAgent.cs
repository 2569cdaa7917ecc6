using Autofac;
using Microsoft.EntityFrameworkCore;
using Sytetor.Backup.Desktop.DataAccess.DatabaseContext;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Sytetor.Backup.Desktop.Tests.DataAccess;
using Sytetor.Backup.Desktop.Tests.Share;

namespace Sytetor.Backup.Desktop.Tests.EmailBackup;

/// <summary>
/// The agent's container as Startup builds it (<see cref="StartupContainer"/>) over a new workspace
/// database, signed in to the cloud stand-in, with a policy that allows e-mail backup by hand for
/// .pst and .ost files, and a folder of the test's e-mail files.
/// </summary>
internal sealed class EmailBackupAgent : IDisposable
{
    public StartupContainer Agent { get; }
    public IEmailBackupService Service { get; }
    public string Folder { get; } = Directory.CreateTempSubdirectory("mail-").FullName;

    private EmailBackupAgent(StartupContainer agent)
    {
        Agent = agent;
        Service = agent.Resolve<IEmailBackupService>();
    }

    public static async Task<EmailBackupAgent> StartAsync(EmailBackupMethod method = EmailBackupMethod.Manual)
    {
        CoreContainer.DeleteDatabases();
        var agent = new EmailBackupAgent(new StartupContainer());
        await using (var database = agent.Agent.Resolve<DefaultDbContext>())
        {
            Directory.CreateDirectory(Path.GetDirectoryName(database.PhysicalDatabaseFilePath)!);
            await database.Database.MigrateAsync();
        }
        // The application manager's start sets the central logger.
        IRuntimeInfo.SetCentralLoggerS(Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance);
        await CloudHost.SignInAsync(agent.Agent.Container);
        var configuration = (GlobalConfiguration)agent.Agent.Resolve<IGlobalConfiguration>();
        configuration.AccountPolicy = new AccountPolicy { AllowEmailBackup = true, EmailBackupMethod = method, EmailBackupFrequency = TimeSpan.FromHours(24) };
        configuration.ClientPolicy = new ClientPolicy { AllowEmailBackupIntervention = true };
        configuration.GlobalPolicy = new GlobalPolicy { EmailFileExtensions = [".pst", ".ost"] };
        return agent;
    }

    /// <summary>
    /// As the application manager leaves the agent once signed in: the cloud online, the application
    /// running, and the services that upload and download versions started.
    /// </summary>
    public async Task StartTransfersAsync()
    {
        var runtime = Agent.Resolve<IRuntimeInfo>();
        runtime.CloudServiceStatus = CloudServiceStatus.Online;
        runtime.QuotaStatus = CloudServiceQuotaStatus.Ok;
        await runtime.Application.ChangeStatusAsync(new ApplicationStatusChangeRequest { NewStatus = ApplicationStatus.Running }, () => Task.FromResult(true));
        var uploads = Agent.Resolve<IFileUploadService>();
        await uploads.StartAsync(uploads.Context.MessageFactory.CreateServiceRequest(this));
        await Agent.Resolve<IVersionManagementModule>().InitializeAsync(this);
        await Agent.Resolve<IVersionManagementService>().StartAsync();
    }

    public string Write(string name, byte[] content)
    {
        var path = Path.Join(Folder, name);
        System.IO.File.WriteAllBytes(path, content);
        return path;
    }

    public IServiceRequest<IEnumerable<FileSystemEntryReference>> Request(params string[] paths) =>
        Service.Context.MessageFactory.CreateServiceRequest<IEnumerable<FileSystemEntryReference>>(this,
            paths.Select(path => new FileSystemEntryReference { Path = path }).ToList());

    public void Dispose()
    {
        // Stopped, so none of its work reaches the next agent's database.
        var uploads = Agent.Resolve<IFileUploadService>();
        uploads.StopAsync(uploads.Context.MessageFactory.CreateServiceRequest(this)).Wait();
        Agent.Dispose();
        Directory.Delete(Folder, true);
    }
}
