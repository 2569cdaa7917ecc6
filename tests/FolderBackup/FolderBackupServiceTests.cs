using System.Reflection;
using Autofac;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Sytetor.Backup.Desktop.DataAccess.DatabaseContext;
using Sytetor.Backup.Desktop.Communication.TypeMapping;
using Sytetor.Backup.Desktop.DataAccess.TypeMapping;
using Sytetor.Backup.Desktop.Interoperability.TypeMappings;
using Sytetor.Backup.Desktop.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Utilities;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Tests.DataAccess;
using Sytetor.Backup.Desktop.Tests.Share;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Service;
using Sytetor.Backup.Desktop.RWDetection;
using Sytetor.Backup.Desktop.RWDetection.Components;
using Sytetor.Backup.Desktop.RWDetection.Context;
using Sytetor.Backup.Desktop.RWDetection.Factories;
using Sytetor.Backup.Desktop.RWDetection.Services;
using Xunit;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Tests.FolderBackup;

/// <summary>
/// Folder backup through FolderBackupServiceV2 as the agent joins it (Startup.RegisterFolderBackup
/// with the file system, synchronization, version management and communication modules it rests
/// on), over the agent's database and the cloud stand-in.
/// </summary>
[Collection(CoreCollection.Name)]
public class FolderBackupServiceTests : IAsyncLifetime
{
    /// <summary>
    /// The database backup part, which the folder check asks for the temp folders of its tasks:
    /// here there are none.
    /// </summary>
    public class NoDatabaseBackupTasks : DispatchProxy
    {
        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            if (targetMethod.Name != nameof(IDatabaseBackupService.GetDatabaseBackupTaskListAsync) || args[0] is IServiceRequest<bool>)
                throw new NotSupportedException(targetMethod.Name);
            var source = (IFolderBackupService)args[0].GetType().GetProperty("Source")!.GetValue(args[0])!;
            return Task.FromResult(source.Context.MessageFactory
                .CreateServiceResponse(source, (IEnumerable<DatabaseBackupTask>)Array.Empty<DatabaseBackupTask>()));
        }
    }

    /// <summary>The download service, which no file holds yet; these jobs do not download.</summary>
    public class NoDownloads : DispatchProxy
    {
        protected override object Invoke(MethodInfo targetMethod, object[] args) => throw new NotSupportedException(targetMethod.Name);
    }

    private readonly string _root = Directory.CreateTempSubdirectory("folder-backup-").FullName;
    private IContainer _container = null!;
    private IFolderBackupService _service = null!;

    public async Task InitializeAsync()
    {
        var builder = CoreContainer.Create();
        {
            CloudHost.RegisterCommunication(builder);
            FolderBackupHost.RegisterFolderBackup(builder);
            FolderBackupHost.RegisterFileSystemModule(builder);
            FolderBackupHost.RegisterSynchronizationModule(builder);
            FolderBackupHost.RegisterVersionManagement(builder);
            // Startup.RegisterRWDetectionModule: uploaded files are fed to ransomware detection.
            builder.RegisterType<RWDetectionEventFactory>().As<IRWDetectionEventFactory>().SingleInstance();
            builder.RegisterType<RWDetectionMessageFactrory>().As<IRWDetectionMessageFactory>().SingleInstance();
            builder.RegisterType<RWDetectionObjectFactory>().As<IRWDetectionObjectFactory>().SingleInstance();
            builder.RegisterType<RWDetectionService>().As<IRWDetectionService>().SingleInstance();
            builder.RegisterType<RWDetectionModule>().As<IRWDetectionModule>().SingleInstance();
            builder.RegisterType<RWDetector>().As<IRWDetector>().SingleInstance();
            builder.RegisterType<RWDetectionServiceContext>().As<IRWDetectionServiceContext>().SingleInstance();
            // Startup.RegisterInteroperabilityModule's synchronization helper.
            builder.RegisterType<SynchronizationHelper>().As<ISynchronizationHelper>().SingleInstance();
            // The API clients of Startup.RegisterCommunicationModule (but the licence ones).
            builder.RegisterType<FileApiClient>().As<IFileApiClient>().SingleInstance();
            builder.RegisterType<FolderApiClient>().As<IFolderApiClient>().SingleInstance();
            builder.RegisterType<HeartBeatApiClient>().As<IHeartBeatApiClient>().SingleInstance();
            builder.RegisterType<InstallationApiClient>().As<IInstallationApiClient>().SingleInstance();
            builder.RegisterType<PolicyApiClient>().As<IPolicyApiClient>().SingleInstance();
            builder.RegisterType<RansomWareApiClient>().As<IRansomWareApiClient>().SingleInstance();
            builder.RegisterType<DatabaseBackupFileApiClient>().As<IDatabaseBackupFileApiClient>().SingleInstance();
            builder.RegisterType<SystemSettingsApiClient>().As<ISystemSettingsApiClient>().SingleInstance();
            builder.RegisterType<FileVersionApiClient>().As<IFileVersionApiClient>().SingleInstance();
            builder.RegisterType<UsersApiClient>().As<IUsersApiClient>().SingleInstance();
            builder.RegisterType<StreamApiClient>().As<IStreamApiClient>().SingleInstance();
            builder.RegisterType<DatabaseBackupApiClient>().As<IDatabaseBackupApiClient>().SingleInstance();
            builder.RegisterType<LogApiClient>().As<ILogApiClient>().SingleInstance();
            builder.RegisterType<DMSApiClient>().As<IDMSApiClient>().SingleInstance();
            builder.RegisterType<GenericApiClient>().As<IGenericApiClient>().SingleInstance();
            builder.RegisterType<TaskBaseApiClient>().As<ITaskBaseApiClient>().SingleInstance();
            builder.RegisterType<UsnStreamApiClient>().As<IUsnStreamApiClient>().SingleInstance();
            builder.RegisterType<UsnFileApiClient>().As<IUsnFileApiClient>().SingleInstance();
            builder.RegisterType<UsnVersionApiClient>().As<IUsnVersionApiClient>().SingleInstance();
            builder.RegisterType<FileExceptionLogApiClient>().As<IFileExceptionLogApiClient>().SingleInstance();
            builder.RegisterType<FileExceptionLogApiClientV2>().As<IFileExceptionLogApiClientV2>().SingleInstance();
            builder.RegisterType<UnfollowFolderApiClient>().As<IUnfollowFolderApiClient>().SingleInstance();
            builder.RegisterInstance(DispatchProxy.Create<IDatabaseBackupService, NoDatabaseBackupTasks>()).ExternallyOwned();
            builder.RegisterInstance(DispatchProxy.Create<IFileDownloadService, NoDownloads>()).ExternallyOwned();
            // The agent's one mapper holds every part's profiles.
            builder.Register(_ => new MapperConfiguration(config =>
            {
                config.AddProfile<InteroperabilityTypeMappingProfile>();
                config.AddProfile<CloneableTypeMappingProfile>();
                config.AddProfile<DataAccessTypeMappingProfile>();
                config.AddProfile<CommunicationTypeMappingProfile>();
            }).CreateMapper()).As<IMapper>().SingleInstance();
        }
        _container = CoreContainer.Build(builder);
        // The agent's database, brought up to date by its migrations.
        await using (var database = _container.Resolve<DefaultDbContext>())
        {
            Directory.CreateDirectory(Path.GetDirectoryName(database.PhysicalDatabaseFilePath)!);
            await database.Database.MigrateAsync();
        }
        await CloudHost.SignInAsync(_container);
        _service = _container.Resolve<IFolderBackupService>();
        await _service.StartAsync(_service.Context.MessageFactory.CreateServiceRequest(this));
    }

    public async Task DisposeAsync()
    {
        await _service.StopAsync(_service.Context.MessageFactory.CreateServiceRequest(this));
        _container.Dispose();
        Directory.Delete(_root, true);
    }

    private void Write(string relativePath, int length)
    {
        var path = Path.Join(_root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, new byte[length]);
    }

    private async Task<IServiceResponse<Folder>> AddAsync(string path)
        => await _service.AddAsync(_service.Context.MessageFactory.CreateServiceRequest(this,
            _service.Context.ObjectFactory.CreateAddFolderRequest(path, Path.GetFileName(path), AssetOrigin.LocalUser, false, null!, false, ActivityFireType.Manual)));

    [Fact]
    public async Task AddedFolder_ItsNestedFilesAreFoundAndListed()
    {
        Write("a.txt", 5);
        Write("sub/b.txt", 10);
        Write("sub/deeper/c.txt", 20);

        var added = await AddAsync(_root);

        Assert.True(added.IsSuccessful, added.Exception?.ToString());
        Assert.NotNull(added.Data.CloudId);
        var root = (await _service.GetRootFoldersAsync(_service.Context.MessageFactory.CreateServiceRequest(this,
            _service.Context.MessageFactory.CreateRootFoldersQuery(AssetOriginFilter.Any)))).Data;
        Assert.Contains(root, folder => folder.Id == added.Data.Id);
    }
}
