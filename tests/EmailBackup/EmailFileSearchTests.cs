using System.Reflection;
using Autofac;
using Sytetor.Backup.Desktop.FileSystem;
using Sytetor.Backup.Desktop.FileSystem.Component.DiskManager;
using Sytetor.Backup.Desktop.FileSystem.Component.FileSystemEntryFilterer;
using Sytetor.Backup.Desktop.FileSystem.Component.FileSystemEntryManager;
using Sytetor.Backup.Desktop.FileSystem.Component.FileSystemSearcher;
using Sytetor.Backup.Desktop.FileSystem.Component.PhysicalFileSystemDiscoverer;
using Sytetor.Backup.Desktop.FileSystem.Context;
using Sytetor.Backup.Desktop.FileSystem.Factory;
using Sytetor.Backup.Desktop.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.VSS;
using Sytetor.Backup.Desktop.Tests.Archive;
using Sytetor.Backup.Desktop.Tests.FileSystem;
using Sytetor.Backup.Desktop.Tests.Share;
using Sytetor.Backup.Desktop.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Xunit;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;

namespace Sytetor.Backup.Desktop.Tests.EmailBackup;

/// <summary>
/// E-mail files found through the file-system part's search and discovery (023, over the agent's
/// database), as the agent's getfiles route asks for them.
/// </summary>
[Collection(AgentCollection.Name)]
public class EmailFileSearchTests : IDisposable
{
    // The search looks at the top of every mounted drive; /dev/shm is one that a test may write to.
    private readonly string _prefix = $"/dev/shm/mail-{Guid.NewGuid():N}-";
    private readonly IContainer _container;

    public EmailFileSearchTests()
    {
        _container = AgentContainer.Build(builder =>
        {
            CloudHost.RegisterCommunication(builder);
            // 015 Startup.RegisterFileSystemModule, as far as 023 holds it.
            builder.RegisterType<FileSystemModule>().As<IFileSystemModule>().SingleInstance();
            builder.RegisterType<FileSystemContext>().As<IFileSystemContext>().SingleInstance();
            builder.RegisterType<FileSystemObjectFactory>().As<IFileSystemObjectFactory>().SingleInstance();
            builder.RegisterType<FileSystemMessageFactory>().As<IFileSystemMessageFactory>().SingleInstance();
            builder.RegisterType<FileSystemEventFactory>().As<IFileSystemEventFactory>().SingleInstance();
            builder.RegisterType<FileSystemDiscoveryService>().As<IFileSystemDiscoveryService>().SingleInstance();
            builder.RegisterType<FileSystemSearchService>().As<IFileSystemSearchService>().SingleInstance();
            builder.RegisterType<DefaultFileSystemSearchProvider>().As<IFileSystemSearchProvider>().AsSelf().SingleInstance();
            builder.RegisterType<WindowsDiskManager>().As<IDiskManager>().SingleInstance();
            builder.RegisterType<FileSystemEntryFilterer>().As<IFileSystemEntryFilterer>().SingleInstance();
            builder.RegisterType<FileSystemEntryManager>().As<IFileSystemEntryManager>().InstancePerDependency();
            builder.RegisterType<PhysicalFileSystemDiscoverer>().As<IPhysicalFileSystemDiscoverer>().SingleInstance();
            EmailBackupTests.RegisterEmailBackupModule(builder);
            // The file system's cloud service deletes the cloud records of e-mail files gone from the disk.
            builder.RegisterType<FileSystemCloudService>().As<IFileSystemCloudService>().SingleInstance();
            builder.RegisterType<FileApiClient>().As<IFileApiClient>().SingleInstance();
            builder.RegisterType<FileVersionApiClient>().As<IFileVersionApiClient>().SingleInstance();
            builder.RegisterInstance(DispatchProxy.Create<IVersionManagementService, ArchiveTests.NotUsed>()).ExternallyOwned();
            builder.RegisterInstance(DispatchProxy.Create<IExceptionProcessor<File>, ArchiveTests.NotUsed>()).ExternallyOwned();
            builder.RegisterInstance(DispatchProxy.Create<IInstallationService, ArchiveTests.NotUsed>()).ExternallyOwned();
            builder.RegisterInstance(DispatchProxy.Create<IVSSHelper, ArchiveTests.NotUsed>()).ExternallyOwned();
        }, bus => bus.CreateTopicAsync<ApplicationExceptionEvent>(ApplicationTopic.ExceptionOccurred.ToString()).Wait());
        AgentContainer.SeedDatabase(_container);
        CloudHost.SignInAsync(_container).Wait();
    }

    public void Dispose()
    {
        _container.Dispose();
        foreach (var path in Directory.GetFiles("/dev/shm", Path.GetFileName(_prefix) + "*"))
            System.IO.File.Delete(path);
    }

    [Fact]
    public async Task EmailFilesAddedInBulk_AreListedAsMonitored_UntilRemovedInBulk_AndAnotherTypeIsRefused()
    {
        var configuration = (GlobalConfiguration)_container.Resolve<IGlobalConfiguration>();
        configuration.AccountPolicy = new AccountPolicy { AllowEmailBackup = true, EmailBackupMethod = EmailBackupMethod.Manual, EmailBackupFrequency = TimeSpan.FromHours(24) };
        configuration.ClientPolicy = new ClientPolicy { AllowEmailBackupIntervention = true };
        configuration.GlobalPolicy = new GlobalPolicy { EmailFileExtensions = [".pst", ".ost"] };
        var folder = Directory.CreateTempSubdirectory("mail-").FullName;
        string[] mailboxes = [Path.Join(folder, "Outlook.pst"), Path.Join(folder, "Archive.pst")];
        foreach (var mailbox in mailboxes)
            System.IO.File.WriteAllText(mailbox, mailbox);
        var service = _container.Resolve<IEmailBackupService>();
        IServiceRequest<IEnumerable<FileSystemEntryReference>> Request(params string[] paths) =>
            service.Context.MessageFactory.CreateServiceRequest<IEnumerable<FileSystemEntryReference>>(this, paths.Select(path => new FileSystemEntryReference { Path = path }).ToList());
        async Task<string[]> MonitoredAsync() => (await service.GetAvailableEmailFilesAsync(service.Context.MessageFactory.CreateServiceRequest(this))).Data
            .Where(file => file.Path.StartsWith(folder) && file.ManagedType.HasFlag(ManagedFileSystemEntryType.EmailBackup)).Select(file => file.Path).Order().ToArray();

        Assert.True((await service.AddMonitoredEmailFilesAsync(Request(mailboxes))).Data);
        Assert.Equal(mailboxes.Order(), await MonitoredAsync());

        // A file outside the policy's e-mail extensions is refused.
        var notes = Path.Join(folder, "notes.txt");
        System.IO.File.WriteAllText(notes, "notes");
        Assert.False((await service.AddMonitoredEmailFilesAsync(Request(notes))).IsSuccessful);
        Assert.Equal(mailboxes.Order(), await MonitoredAsync());

        Assert.True((await service.RemoveMonitoredEmailFilesAsync(Request(mailboxes))).Data);
        Assert.Empty(await MonitoredAsync());
        Directory.Delete(folder, true);
    }

    // 023's FileSystemSearchService.SearchAsync casts every entry that the discovery by path list
    // returns to File, and that discovery (Folder | File) returns each drive's root folder first.
    [Fact(Skip = "023 FileSystemSearchService.SearchAsync: InvalidCastException on the drive's root folder")]
    public async Task EmailFilesOnTheDisks_AreFoundMarkedMonitoredAndListed()
    {
        var configuration = (GlobalConfiguration)_container.Resolve<IGlobalConfiguration>();
        configuration.AccountPolicy = new AccountPolicy { AllowEmailBackup = true, EmailBackupMethod = EmailBackupMethod.Automatic, EmailBackupFrequency = TimeSpan.FromHours(24) };
        configuration.GlobalPolicy = new GlobalPolicy { EmailFileExtensions = [".pst", ".ost"] };
        var mailbox = _prefix + "Outlook.pst";
        var offline = _prefix + "Offline.OST";
        System.IO.File.WriteAllText(mailbox, "mailbox");
        System.IO.File.WriteAllText(offline, "offline");
        System.IO.File.WriteAllText(_prefix + "notes.txt", "notes");
        var service = _container.Resolve<IEmailBackupService>();
        var request = service.Context.MessageFactory.CreateServiceRequest(this);

        var found = await service.FindEmailFilesAsync(request);
        var listed = await service.GetAvailableEmailFilesAsync(request);

        Assert.True(found.IsSuccessful, found.Exception?.ToString());
        Assert.Equal(new[] { mailbox, offline }.Order(), found.Data.Select(file => file.Path).Where(path => path.StartsWith(_prefix)).Order());
        Assert.True(listed.IsSuccessful, listed.Exception?.ToString());
        var ours = listed.Data.Where(file => file.Path.StartsWith(_prefix)).ToList();
        Assert.Equal(new[] { mailbox, offline }.Order(), ours.Select(file => file.Path).Order());
        Assert.All(ours, file => Assert.True(file.ManagedType.HasFlag(ManagedFileSystemEntryType.EmailBackup)));
    }
}
