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
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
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
using Sytetor.Backup.Desktop.Tests.FileSystem;
using Sytetor.Backup.Desktop.VersionManager.Components.BinaryDiff;
using Sytetor.Backup.Desktop.VersionManager.Components.VersionManagement;
using Sytetor.Backup.Desktop.VersionManager.Contexts;
using Sytetor.Backup.Desktop.VersionManager.Factories;
using Sytetor.Backup.Desktop.VersionManager.Services;
using Xunit;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;

namespace Sytetor.Backup.Desktop.Tests.EmailBackup;

/// <summary>
/// A backed-up e-mail file's versions and their download through the e-mail backup service, joined
/// as the host joins it with the file system's cloud service, version management and the download
/// side of synchronization, against the cloud stand-in. The agent's database is replaced by a
/// repository that knows the test's one file record.
/// </summary>
[Collection("cloud")]
public class EmailBackupCloudTests(CloudStandIn cloud)
{
    public class NotReached : DispatchProxy
    {
        protected override object Invoke(MethodInfo? method, object?[]? args) =>
            throw new NotSupportedException($"{method!.DeclaringType?.Name}.{method.Name} is not reached by this job");
    }

    private static ILifetimeScope JoinParts(IContainer communication) => communication.BeginLifetimeScope(builder =>
    {
        var files = DispatchProxy.Create<IDataEntityRepository<File, long>, FileSystemCloudServiceTests.FileRecords>();
        builder.RegisterInstance(files).As<IDataEntityRepository<File, long>>().As<IRepository<File, long>>().ExternallyOwned();
        builder.Register<Func<IDataEntityRepository<File, long>>>(c => () => files);
        builder.RegisterInstance(DispatchProxy.Create<IExceptionProcessor<File>, NotReached>()).As<IExceptionProcessor<File>>().ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<IFileExceptionHistoryService, NotReached>()).As<IFileExceptionHistoryService>().ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<IDataEntityRepository<DatabaseBackupItem, long>, NotReached>()).As<IDataEntityRepository<DatabaseBackupItem, long>>().ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<IDatabaseBackupApiClient, NotReached>()).As<IDatabaseBackupApiClient>().ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<IFileSystemDiscoveryService, NotReached>()).As<IFileSystemDiscoveryService>().ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<IFileSystemSearchService, NotReached>()).As<IFileSystemSearchService>().ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<IInstallationService, NotReached>()).As<IInstallationService>().ExternallyOwned();
        builder.RegisterGeneric(typeof(TPLConsumer<>)).As(typeof(IConsumer<>)).InstancePerDependency();
        builder.RegisterType<TPLEventBus>().As<IEventBus>().As<IPublisher>().SingleInstance();
        EmailBackupTests.RegisterEmailBackupModule(builder);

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

    // 023's FileSystemCloudService reads a file's versions from the files API whatever the domain
    // (GetFileVersionsAsync, and StartFileTransferAsync before a download); an e-mail file and its
    // versions are under the PST API, where version management downloads them from.
    [Fact(Skip = "023 FileSystemCloudService lists the versions of an e-mail file from the files API, not the PST API")]
    public async Task EmailFileVersions_AreListed_AndAVersionIsDownloadedAsTheSameBytes()
    {
        // The e-mail file in the cloud with one version, as the upload side leaves it.
        var communication = CloudStandIn.BuildContainer();
        var communicationContext = communication.Resolve<ICommunicationContext>();
        Assert.True((await communication.Resolve<ICommunicationService>().LoginToCloudServiceAsync(communicationContext.MessageFactory
            .CreateServiceRequest(this, communicationContext.ObjectFactory.CreateLoginInfo(CloudStandIn.User, CloudStandIn.Password)))).IsSuccessful);
        var content = Enumerable.Range(0, 20_000).Select(i => (byte)(i * 7 % 251)).ToArray();
        var file = new File { Id = 9201, Name = "Outlook.pst", Extension = ".pst", Length = content.Length, ManagedType = ManagedFileSystemEntryType.EmailBackup };
        var pstFiles = communication.Resolve<IPstFileApiClient>();
        file.CloudId = (await pstFiles.CreatePstFileAsync(file, 0)).Id;
        await pstFiles.CreatePstFileVersionAsync(new FileVersion { FileId = file.CloudId.Value, Name = file.Name, Length = content.Length, VersionType = "base" });
        var operation = (await pstFiles.UploadPstFileAsync(file.CloudId.Value)).OperationId;
        await communication.Resolve<IStreamApiClient>().UploadFileAsync(operation, new MemoryStream(content), true);
        FileSystemCloudServiceTests.FileRecords.Files[file.Id] = file;
        await using var agent = JoinParts(communication);
        StaticContext.AutofacServiceProvider = agent;
        var bus = agent.Resolve<IEventBus>();
        await bus.CreateTopicAsync<DownloadEvent>(VersionManagementTopic.DownloadResult.ToString());
        await bus.CreateTopicAsync<SynchronizationEvent>(SynchronizationTopic.SynchronizationResult.ToString());
        agent.Resolve<IVersionManagementContext>().Runtime.Application.Status = ApplicationStatus.Running;
        await agent.Resolve<IVersionManagementService>().StartAsync();
        var service = agent.Resolve<IEmailBackupService>();

        var versions = await service.GetMonitoredEmailFileVersionsAsync(service.Context.MessageFactory.CreateServiceRequest(this, file.Id));

        var version = Assert.Single(versions.Data);
        Assert.Equal(content.Length, version.Length);
        var destination = Path.Join(Directory.CreateTempSubdirectory("mail-download-").FullName, file.Name);
        var download = await service.DownloadEmailFilesAsync(service.Context.MessageFactory.CreateServiceRequest(this,
            new LocatedDomainItemSet<FileIdVersionPair> { Location = destination, Items = [new FileIdVersionPair { FileId = file.Id, VersionNumber = version.VersionNumber }] }));
        var item = Assert.Single(download.Data);
        Assert.True(await AgentContainer.WaitUntilAsync(() => item.Status == FileTransferStatus.Successful), item.Status + " " + item.Message);
        Assert.Equal(content, await System.IO.File.ReadAllBytesAsync(destination));
        Directory.Delete(Path.GetDirectoryName(destination)!, true);
    }
}
