using System.Reflection;
using Autofac;
using Octodiff.Core;
using Sytetor.Backup.Desktop.EventDispatcher.TPL;
using Sytetor.Backup.Desktop.FileSystem.Context;
using Sytetor.Backup.Desktop.FileSystem.Factory;
using Sytetor.Backup.Desktop.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Tools;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Components.Download;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.VSS;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Synchronization.Components.Download;
using Sytetor.Backup.Desktop.Synchronization.Contexts;
using Sytetor.Backup.Desktop.Synchronization.Factories;
using Sytetor.Backup.Desktop.Synchronization.Services;
using Sytetor.Backup.Desktop.Tests.Communication;
using Sytetor.Backup.Desktop.VersionManager.Components.BinaryDiff;
using Sytetor.Backup.Desktop.VersionManager.Components.VersionManagement;
using Sytetor.Backup.Desktop.VersionManager.Contexts;
using Sytetor.Backup.Desktop.VersionManager.Factories;
using Sytetor.Backup.Desktop.VersionManager.Services;
using Xunit;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;

namespace Sytetor.Backup.Desktop.Tests.FileSystem;

/// <summary>
/// The file system's cloud service joined as the host joins it (RegisterFileSystemModule,
/// RegisterVersionManagement, RegisterSynchronizationModule, the TPL event bus) over the
/// communication module and the cloud stand-in. The agent's database is replaced by a repository
/// that knows the test's one file record.
/// </summary>
[Collection("cloud")]
public class FileSystemCloudServiceTests(CloudStandIn cloud)
{
    public class FileRecords : DispatchProxy
    {
        public static readonly Dictionary<long, File> Files = new();

        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "GetAsync" => Task.FromResult(Files[(long)args![0]!]),
            _ => throw new NotSupportedException(method.Name),
        };
    }

    public class NotReached : DispatchProxy
    {
        protected override object Invoke(MethodInfo? method, object?[]? args) =>
            throw new NotSupportedException($"{method!.DeclaringType?.Name}.{method.Name} is not reached by this job");
    }

    private static ILifetimeScope JoinParts(IContainer communication) => communication.BeginLifetimeScope(builder =>
    {
        builder.RegisterInstance(DispatchProxy.Create<IDataEntityRepository<File, long>, FileRecords>()).As<IDataEntityRepository<File, long>>().ExternallyOwned();
        builder.Register<Func<IDataEntityRepository<File, long>>>(c => () => DispatchProxy.Create<IDataEntityRepository<File, long>, FileRecords>());
        builder.RegisterInstance(DispatchProxy.Create<IExceptionProcessor<File>, NotReached>()).As<IExceptionProcessor<File>>().ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<IFileExceptionHistoryService, NotReached>()).As<IFileExceptionHistoryService>().ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<IDataEntityRepository<DatabaseBackupItem, long>, NotReached>()).As<IDataEntityRepository<DatabaseBackupItem, long>>().ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<IDatabaseBackupApiClient, NotReached>()).As<IDatabaseBackupApiClient>().ExternallyOwned();
        builder.RegisterGeneric(typeof(TPLConsumer<>)).As(typeof(IConsumer<>)).InstancePerDependency();
        builder.RegisterType<TPLEventBus>().As<IEventBus>().As<IPublisher>().SingleInstance();

        // Startup.RegisterFileSystemModule
        builder.RegisterType<FileSystemContext>().As<IFileSystemContext>().SingleInstance();
        builder.RegisterType<FileSystemObjectFactory>().As<IFileSystemObjectFactory>().SingleInstance();
        builder.RegisterType<FileSystemMessageFactory>().As<IFileSystemMessageFactory>().SingleInstance();
        builder.RegisterType<FileSystemEventFactory>().As<IFileSystemEventFactory>().SingleInstance();
        builder.RegisterType<FileSystemCloudService>().As<IFileSystemCloudService>().SingleInstance();

        // Startup.RegisterVersionManagement
        builder.RegisterType<OctoDiffWrapper>().As<IBinaryDiff>().SingleInstance();
        builder.RegisterType<OctoVersionManager>().As<IVersionManager>().SingleInstance();
        builder.RegisterType<UsnSqlVersionManager>().AsSelf().As<IUsnSqlVersionManager>().SingleInstance();
        builder.RegisterType<TalvoVelupVersionManager>().AsSelf().As<ITalvoVelupVersionManager>().SingleInstance();
        builder.RegisterType<VersionManagementContext>().As<IVersionManagementContext>().SingleInstance();
        builder.RegisterType<StreamFactory>().As<IStreamFactory>().SingleInstance();
        builder.RegisterType<VersionManagementEventFactory>().As<IVersionManagementEventFactory>().SingleInstance();
        builder.RegisterType<VersionManagementMessageFactory>().As<IVersionManagementMessageFactory>().SingleInstance();
        builder.RegisterType<VersionManagementObjectFactory>().As<IVersionManagementObjectFactory>().SingleInstance();
        builder.RegisterType<VersionManagementService>().As<IVersionManagementService>().SingleInstance();
        builder.RegisterInstance(new OctoDiffConfig()).SingleInstance();
        builder.RegisterType<DummyVssHelper>().As<IVSSHelper>().SingleInstance();

        // Startup.RegisterSynchronizationModule, its download side
        builder.RegisterType<FileDownloader>().AsSelf().As<IFileDownloader>().SingleInstance();
        builder.RegisterType<FileDownloaderFactory>().As<IFileDownloaderFactory>().SingleInstance();
        builder.RegisterType<Desktop.Synchronization.Contexts.SynchronizationContext>().As<ISynchronizationContext>().SingleInstance();
        builder.RegisterType<SynchronizationObjectFactory>().As<ISynchronizationObjectFactory>().SingleInstance();
        builder.RegisterType<SynchronizationMessageFactory>().As<ISynchronizationMessageFactory>().SingleInstance();
        builder.RegisterType<SynchronizationEventFactory>().As<ISynchronizationEventFactory>().SingleInstance();
        builder.RegisterType<SynchronizationServiceMessageFactory>().As<ISynchronizationServiceMessageFactory>().SingleInstance();
        builder.RegisterType<SynchronizationServiceContext>().As<ISynchronizationServiceContext>().SingleInstance();
        builder.RegisterType<FileDownloadService>().As<IFileDownloadService>().SingleInstance();
    });

    /// <summary>
    /// Signs in, puts a file with one version into the cloud as the upload side would, and joins
    /// the parts with version management started in a running application.
    /// </summary>
    private async Task<(ILifetimeScope Agent, IFileSystemCloudService Service, File File, byte[] Content)> CloudFileAsync(long id)
    {
        var communication = CloudStandIn.BuildContainer();
        var communicationContext = communication.Resolve<ICommunicationContext>();
        Assert.True((await communication.Resolve<ICommunicationService>().LoginToCloudServiceAsync(communicationContext.MessageFactory
            .CreateServiceRequest(this, communicationContext.ObjectFactory.CreateLoginInfo(CloudStandIn.User, CloudStandIn.Password)))).IsSuccessful);
        var content = Enumerable.Range(0, 50_000).Select(i => (byte)(i * 11 % 241)).ToArray();
        var file = new File { Id = id, Name = $"budget-{id}.xlsx", Length = content.Length, ManagedType = ManagedFileSystemEntryType.MonitoredChild };
        file.CloudId = (await communication.Resolve<IFileApiClient>().CreateFileAsync(file)).Id;
        await communication.Resolve<IFileVersionApiClient>().CreateFileVersionAsync(file,
            new FileVersion { FileId = file.CloudId.Value, Name = file.Name, Length = content.Length, VersionType = "base" });
        var operation = (await communication.Resolve<IFileApiClient>().UploadFileAsync(file)).OperationId;
        await communication.Resolve<IStreamApiClient>().UploadFileAsync(operation, new MemoryStream(content), true);
        FileRecords.Files[file.Id] = file;

        var agent = JoinParts(communication);
        StaticContext.AutofacServiceProvider = agent;
        var bus = agent.Resolve<IEventBus>();
        await bus.CreateTopicAsync<DownloadEvent>(VersionManagementTopic.DownloadResult.ToString());
        await bus.CreateTopicAsync<SynchronizationEvent>(SynchronizationTopic.SynchronizationResult.ToString());
        agent.Resolve<IVersionManagementContext>().Runtime.Application.Status = ApplicationStatus.Running;
        await agent.Resolve<IVersionManagementService>().StartAsync();
        return (agent, agent.Resolve<IFileSystemCloudService>(), file, content);
    }

    [Fact]
    public async Task FileVersions_AreListedFromTheCloud_AndAVersionIsDownloadedAsTheSameBytes()
    {
        var (agent, service, file, content) = await CloudFileAsync(9101);
        await using var _ = agent;

        var versions = await service.GetFileVersionsAsync(service.Context.MessageFactory.CreateServiceRequest(this,
            new DomainItemSet<long> { Items = [file.Id] }));

        var version = Assert.Single(versions.Data);
        Assert.Equal(content.Length, version.Length);

        var destination = Path.Join(Directory.CreateTempSubdirectory("download-").FullName, file.Name);
        var transfer = await service.StartFileTransferAsync(service.Context.MessageFactory.CreateServiceRequest(this,
            new FileTransferRequest<FileIdVersionPair> { Items = [new FileIdVersionPair { FileId = file.Id, VersionNumber = version.VersionNumber }], Location = destination, TransferType = FileTransferType.Download }));

        var item = Assert.Single(transfer.Data);
        Assert.True(await AgentContainer.WaitUntilAsync(() => item.Status == FileTransferStatus.Successful), item.Status + " " + item.Message);
        Assert.Equal(content, await System.IO.File.ReadAllBytesAsync(destination));
        var status = await service.GetFileTransferStatusAsync(service.Context.MessageFactory.CreateServiceRequest(this,
            new FileTransferQuery { FileIds = [file.Id] }));
        Assert.Contains(item, status.Data);
        Directory.Delete(Path.GetDirectoryName(destination)!, true);
    }

    [Fact]
    public async Task UploadTransfer_IsLeftToTheUploadSide_AndDownloadsNothing()
    {
        var (agent, service, file, _) = await CloudFileAsync(9102);
        await using var __ = agent;
        file.Path = Path.Join(Path.GetTempPath(), "not-written-" + file.Name);

        var transfer = await service.StartFileTransferAsync(service.Context.MessageFactory.CreateServiceRequest(this,
            new FileTransferRequest<FileIdVersionPair> { Items = [new FileIdVersionPair { FileId = file.Id, VersionNumber = 1 }], TransferType = FileTransferType.Upload }));

        var item = Assert.Single(transfer.Data);
        Assert.Equal((FileTransferType.Upload, FileTransferStatus.Waiting), (item.TransferType, item.Status));
        await Task.Delay(300);
        Assert.False(System.IO.File.Exists(file.Path));
    }

    [Fact]
    public async Task DeleteFile_MarksTheCloudFileDeleted()
    {
        var (agent, service, file, _) = await CloudFileAsync(9103);
        await using var _ = agent;

        var deleted = await service.DeleteFileAsync(service.Context.MessageFactory.CreateServiceRequest(this,
            new DeleteRequestData<File> { Item = file }));

        Assert.True(deleted.Data, deleted.Exception?.ToString());
        Assert.NotNull((await service.GetCloudFileAsync(service.Context.MessageFactory.CreateServiceRequest(this, file))).Data.DeletedAt);
    }
}
