using System.Reflection;
using Autofac;
using Sytetor.Backup.Desktop.FileSystem;
using Sytetor.Backup.Desktop.FileSystem.Component.DiskManager;
using Sytetor.Backup.Desktop.FileSystem.Component.FileSystemEntryFilterer;
using Sytetor.Backup.Desktop.FileSystem.Component.FileSystemEntryManager;
using Sytetor.Backup.Desktop.FileSystem.Component.PhysicalFileSystemDiscoverer;
using Sytetor.Backup.Desktop.FileSystem.Context;
using Sytetor.Backup.Desktop.FileSystem.Factory;
using Sytetor.Backup.Desktop.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Tests.FileSystem;
using Sytetor.Backup.Desktop.Tests.Share;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.Archive;

/// <summary>
/// A folder archived through the archive service, joined as the agent's Startup joins it with the
/// file-system part's discovery (023), the agent's database and event bus, against the cloud stand-in.
/// </summary>
[Collection(AgentCollection.Name)]
public class ArchiveFolderTests : IDisposable
{
    /// <summary>
    /// 023's HasMonitoredFileSystemEntriesAsync answers true for every folder on disk (its discovery
    /// returns the physical entries without the monitoring filter), which refuses every archive; until
    /// 023 mends it, this answers that nothing under the folder is monitored and hands on the rest.
    /// </summary>
    public class NothingMonitored : DispatchProxy
    {
        public IFileSystemDiscoveryService Inner = null!;

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            targetMethod!.Name == nameof(IFileSystemDiscoveryService.HasMonitoredFileSystemEntriesAsync)
                ? Task.FromResult(Inner.Context.MessageFactory.CreateServiceResponse(this, false))
                : targetMethod.Invoke(Inner, args);
    }

    private readonly string _root = Directory.CreateTempSubdirectory("archive-").FullName;
    private readonly IContainer _container;

    public ArchiveFolderTests()
    {
        _container = AgentContainer.Build(builder =>
        {
            CloudHost.RegisterCommunication(builder);
            // 015 Startup.RegisterFileSystemModule, the parts that discovery uses.
            builder.RegisterType<FileSystemModule>().As<IFileSystemModule>().SingleInstance();
            builder.RegisterType<FileSystemContext>().As<IFileSystemContext>().SingleInstance();
            builder.RegisterType<FileSystemObjectFactory>().As<IFileSystemObjectFactory>().SingleInstance();
            builder.RegisterType<FileSystemMessageFactory>().As<IFileSystemMessageFactory>().SingleInstance();
            builder.RegisterType<FileSystemEventFactory>().As<IFileSystemEventFactory>().SingleInstance();
            builder.RegisterType<FileSystemDiscoveryService>().As<IFileSystemDiscoveryService>().SingleInstance();
            builder.RegisterType<WindowsDiskManager>().As<IDiskManager>().SingleInstance();
            builder.RegisterType<FileSystemEntryFilterer>().As<IFileSystemEntryFilterer>().SingleInstance();
            builder.RegisterType<FileSystemEntryManager>().As<IFileSystemEntryManager>().InstancePerDependency();
            builder.RegisterType<PhysicalFileSystemDiscoverer>().As<IPhysicalFileSystemDiscoverer>().SingleInstance();
            ArchiveTests.RegisterArchive(builder);
            builder.RegisterDecorator<IFileSystemDiscoveryService>((_, _, inner) => { var proxy = DispatchProxy.Create<IFileSystemDiscoveryService, NothingMonitored>(); ((NothingMonitored)(object)proxy).Inner = inner; return proxy; });
        }, bus =>
        {
            bus.CreateTopicAsync<SynchronizationEvent>(SynchronizationTopic.SynchronizationResult.ToString()).Wait();
            bus.CreateTopicAsync<VersionReadyEvent>(ArchiveTopic.ArchiveItemUpload.ToString()).Wait();
            // The API clients publish the cloud's errors here.
            bus.CreateTopicAsync<ApplicationExceptionEvent>(ApplicationTopic.ExceptionOccurred.ToString()).Wait();
        });
        AgentContainer.SeedDatabase(_container);
        // An archive left unfinished in the agent's database by an earlier run is not this test's.
        var progress = _container.Resolve<IDataEntityRepository<TempArchive, long>>();
        progress.DeleteRangeAsync(progress.GetAllAsync().Result).Wait();
        CloudHost.SignInAsync(_container).Wait();
    }

    public void Dispose()
    {
        _container.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task AFolderIsArchived_ItsFilesReachTheCloudAndNoProgressIsLeft()
    {
        Directory.CreateDirectory(Path.Join(_root, "letters"));
        System.IO.File.WriteAllText(Path.Join(_root, "report.txt"), "report");
        System.IO.File.WriteAllText(Path.Join(_root, "letters", "march.txt"), "march");
        var service = _container.Resolve<IArchiveService>();
        // The archive lists the folder with the Physical source, which 023 reads from the index
        // alone, so the folder is indexed first.
        var discovery = _container.Resolve<IFileSystemDiscoveryService>();
        var indexed = await discovery.GetFileSystemEntriesAsync(discovery.Context.MessageFactory.CreateServiceRequest(this,
            discovery.Context.MessageFactory.CreateDiscoveryRequestData(discovery.Context.ObjectFactory.CreateFileSystemEntryReference(_root, discovery.Context.Runtime.CurrentPlatform))));
        Assert.True(indexed.IsSuccessful, indexed.Exception?.ToString());
        var cloud = _container.Resolve<IArchiveApiClient>();

        var response = await service.ArchiveAsync(service.Context.MessageFactory.CreateServiceRequest(this, _root));

        Assert.True(response.Data);
        Assert.Contains(await cloud.GetArchiveFoldersAsync(), folder => folder.Path == _root);
        var files = (await cloud.GetArchiveFilesAsync()).Where(file => file.Path.StartsWith(_root)).ToList();
        Assert.Equal(new[] { Path.Join(_root, "letters", "march.txt"), Path.Join(_root, "report.txt") }, files.Select(file => file.Path).Order());
        Assert.Empty(await _container.Resolve<IDataEntityRepository<TempArchive, long>>().GetAllAsync());
    }
}
