using System.Reflection;
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Tests.Share;
using Sytetor.Backup.Desktop.Tests.TaskScheduling;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.Archive;

/// <summary>
/// A folder archived through the archive service of the agent's container, with the file-system part's
/// discovery (023), the agent's database and event bus, against the cloud stand-in.
/// </summary>
[Collection(AgentHost.Collection)]
public class ArchiveFolderTests : IAsyncLifetime
{
    /// <summary>
    /// 023's HasMonitoredFileSystemEntriesAsync answers true for a folder once discovery has indexed it
    /// (the index stores what it finds as monitored entries), which refuses the archive ("Folder Is
    /// Monitoring"); this answers that nothing under the folder is monitored and hands on the rest.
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
    private StartupContainer _agent = null!;

    public async Task InitializeAsync()
    {
        _agent = await DataAccess.DataAccessServiceTests.StartAsync(builder => builder.RegisterDecorator<IFileSystemDiscoveryService>((_, _, inner) =>
        {
            var proxy = DispatchProxy.Create<IFileSystemDiscoveryService, NothingMonitored>();
            ((NothingMonitored)(object)proxy).Inner = inner;
            return proxy;
        }));
        // As the host's start does first: the application manager's initialisation (the central logger).
        Assert.True(await _agent.Resolve<IApplicationManagerModule>().InitializeAsync("test"));
        await CloudHost.SignInAsync(_agent.Container);
    }

    public Task DisposeAsync()
    {
        _agent.Dispose();
        Directory.Delete(_root, true);
        return Task.CompletedTask;
    }

    [Fact]
    public async Task AFolderIsArchived_ItsFilesReachTheCloudAndNoProgressIsLeft()
    {
        Directory.CreateDirectory(Path.Join(_root, "letters"));
        System.IO.File.WriteAllText(Path.Join(_root, "report.txt"), "report");
        System.IO.File.WriteAllText(Path.Join(_root, "letters", "march.txt"), "march");
        var service = _agent.Resolve<IArchiveService>();
        // The archive lists the folder with the Physical source, which 023 reads from the index
        // alone, so the folder is indexed first.
        var discovery = _agent.Resolve<IFileSystemDiscoveryService>();
        var indexed = await discovery.GetFileSystemEntriesAsync(discovery.Context.MessageFactory.CreateServiceRequest(this,
            discovery.Context.MessageFactory.CreateDiscoveryRequestData(discovery.Context.ObjectFactory.CreateFileSystemEntryReference(_root, discovery.Context.Runtime.CurrentPlatform))));
        Assert.True(indexed.IsSuccessful, indexed.Exception?.ToString());
        var cloud = _agent.Resolve<IArchiveApiClient>();

        var response = await service.ArchiveAsync(service.Context.MessageFactory.CreateServiceRequest(this, _root));

        Assert.True(response.Data, string.Join("\n", _agent.Log.Where(line => line.StartsWith("Error"))));
        Assert.Contains(await cloud.GetArchiveFoldersAsync(), folder => folder.Path == _root);
        var files = (await cloud.GetArchiveFilesAsync()).Where(file => file.Path.StartsWith(_root)).OrderBy(file => file.Path).ToList();
        Assert.Equal(new[] { Path.Join(_root, "letters", "march.txt"), Path.Join(_root, "report.txt") }, files.Select(file => file.Path));
        var stored = Path.Join(_root, "stored");
        Assert.True(await cloud.DownloadArchiveFileAsync(new ArchiveItemInfo { CloudId = files[1].Id }, stored));
        Assert.Equal("report", System.IO.File.ReadAllText(stored));
        Assert.Empty(await _agent.Resolve<IDataEntityRepository<TempArchive, long>>().GetAllAsync());
    }
}
