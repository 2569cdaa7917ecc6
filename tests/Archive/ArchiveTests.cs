using System.Reflection;
using Autofac;
using Sytetor.Backup.Desktop.Archive;
using Sytetor.Backup.Desktop.Archive.Components;
using Sytetor.Backup.Desktop.Archive.Contexts;
using Sytetor.Backup.Desktop.Archive.Factories;
using Sytetor.Backup.Desktop.Archive.Services;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Factories;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Tests.Share;
using Sytetor.Backup.Desktop.Tests.TaskScheduling;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.Archive;

/// <summary>
/// Archive listing and status through the archive service, registered as the agent's
/// Startup.RegisterArchive registers it, against the cloud stand-in.
/// </summary>
[Collection(AgentHost.Collection)]
public class ArchiveTests : IAsyncLifetime
{
    /// <summary>
    /// File discovery and the event consumer are other parts' services that listing and status
    /// never call; this stands in for them and refuses every call.
    /// </summary>
    public class NotUsed : DispatchProxy
    {
        protected override object Invoke(MethodInfo targetMethod, object[] args) => throw new NotSupportedException(targetMethod.Name);
    }

    private IContainer _container = null!;
    private IArchiveService _service = null!;

    public static void RegisterArchive(ContainerBuilder builder)
    {
        builder.RegisterType<ArchiveModule>().As<IArchiveModule>().SingleInstance();
        builder.RegisterType<ArchiveContext>().As<IArchiveContext>().SingleInstance();
        builder.RegisterType<ArchiveEventFactory>().As<IArchiveEventFactory>().SingleInstance();
        builder.RegisterType<ArchiveMessageFactory>().As<IArchiveMessageFactory>().SingleInstance();
        builder.RegisterType<ArchiveObjectFactory>().As<IArchiveObjectFactory>().SingleInstance();
        builder.RegisterType<ArchiveService>().As<IArchiveService>().SingleInstance();
        builder.RegisterType<ArchiveManager>().As<IArchiveManager>().SingleInstance();
    }

    public async Task InitializeAsync()
    {
        var builder = AgentHost.CreateBuilder(new RecordingPublisher());
        CloudHost.RegisterCommunication(builder);
        RegisterArchive(builder);
        builder.RegisterInstance(DispatchProxy.Create<IFileSystemDiscoveryService, NotUsed>()).ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<IConsumer<SynchronizationEvent>, NotUsed>()).ExternallyOwned();
        _container = builder.Build();
        await CloudHost.SignInAsync(_container);
        _service = _container.Resolve<IArchiveService>();
    }

    public Task DisposeAsync()
    {
        _container.Dispose();
        return Task.CompletedTask;
    }

    [Fact]
    public async Task ArchivesAreListed_AndAnArchiveReportsItsLocalProgress()
    {
        var archive = await _container.Resolve<IArchiveApiClient>().CreateArchiveAsync();
        var progress = _container.Resolve<IDataEntityRepository<TempArchive, long>>();
        await progress.CreateAsync(new TempArchive { IsUploaded = true });
        await progress.CreateAsync(new TempArchive { IsUploaded = false });

        var all = await _service.GetAllArchiveAsync();
        var status = await _service.GetArchiveAsync(_service.Context.MessageFactory.CreateServiceRequest(this, archive.Id));

        Assert.Contains(all.Data, listed => listed.Id == archive.Id);
        Assert.Equal(archive.Id, status.Data.Id);
        Assert.Equal(2, status.Data.TotalFile);
        Assert.Equal(1, status.Data.CurrentFile);
    }
}
