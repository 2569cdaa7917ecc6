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
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.InstallationManager;
using Sytetor.Backup.Desktop.InstallationManager.Context;
using Sytetor.Backup.Desktop.InstallationManager.Factory;
using Sytetor.Backup.Desktop.InstallationManager.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Xunit;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;
using DataConfiguration = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Configuration;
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
            // Startup.RegisterInstallationModule and RegisterConfigurationModule: exclusions are
            // unfollowed in the cloud for the active installation.
            builder.RegisterType<InstallationModule>().As<IInstallationModule>().SingleInstance();
            builder.RegisterType<InstallationContext>().As<IInstallationContext>().SingleInstance();
            builder.RegisterType<InstallationObjectFactory>().As<IInstallationObjectFactory>().SingleInstance();
            builder.RegisterType<InstallationMessageFactory>().As<IInstallationMessageFactory>().SingleInstance();
            builder.RegisterType<InstallationEventFactory>().As<IInstallationEventFactory>().SingleInstance();
            builder.RegisterType<InstallationService>().As<IInstallationService>().SingleInstance();
            CoreContainer.RegisterConfigurationModule(builder);
            CoreContainer.RegisterSecurityModule(builder);
            // Startup.RegisterInteroperabilityModule's synchronization helper.
            builder.RegisterType<SynchronizationHelper>().As<ISynchronizationHelper>().SingleInstance();
            // The API clients of Startup.RegisterCommunicationModule.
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
            builder.RegisterType<LicenseApiClient>().As<ILicenseApiClient>().SingleInstance();
            builder.RegisterType<LogoLicenseApiClient>().As<ILogoLicenseApiClient>().SingleInstance();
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
            // The agent's active installation, as installing it leaves it.
            var installation = new Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Installation { CloudId = 7, User = CloudStandIn.User, LocalUserName = Environment.UserName };
            database.Add(installation);
            await database.SaveChangesAsync();
            database.RemoveRange(database.Set<DataConfiguration>().Where(c => c.Key == "Global:ClientPolicy:ActiveInstallationId"));
            database.Add(new DataConfiguration { Key = "Global:ClientPolicy:ActiveInstallationId", Value = installation.Id.ToString(), DataType = "Int64" });
            await database.SaveChangesAsync();
        }
        await CloudHost.SignInAsync(_container);
        // Signed in, the application manager reports the cloud online.
        _container.Resolve<IRuntimeInfo>().CloudServiceStatus = Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.CloudServiceStatus.Online;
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

    private async Task<IEnumerable<MonitoredFolder>> RootFoldersAsync()
    {
        var response = await _service.GetRootFoldersAsync(_service.Context.MessageFactory.CreateServiceRequest(this,
            _service.Context.MessageFactory.CreateRootFoldersQuery(AssetOriginFilter.Any)));
        return response.IsSuccessful ? response.Data : throw response.Exception!;
    }

    [Fact]
    public async Task AddedFolder_IsCreatedInTheCloudAndListed_AndDeletedFolderIsGone()
    {
        Write("a.txt", 5);
        Write("sub/deeper/c.txt", 20);

        var added = await AddAsync(_root);

        Assert.True(added.IsSuccessful, added.Exception?.ToString());
        var cloudFolder = await _container.Resolve<IFolderApiClient>().GetCloudFolderAsync(added.Data, added.Data.CloudId!.Value);
        Assert.Equal(added.Data.Path, cloudFolder.Path);
        Assert.Contains(await RootFoldersAsync(), folder => folder.Id == added.Data.Id && folder.Path == _root);

        var removed = await _service.RemoveAsync(_service.Context.MessageFactory.CreateServiceRequest(this,
            _service.Context.ObjectFactory.CreateRemoveFolderRequest(added.Data.Id, false, true)));

        Assert.True(removed.Data);
        Assert.DoesNotContain(await RootFoldersAsync(), folder => folder.Id == added.Data.Id);
        Assert.NotNull((await _container.Resolve<IDataEntityRepository<Folder, long>>().GetAsync(added.Data.Id)).DeletedAt);
    }

    [Fact]
    public async Task EmptyFolderName_AndMissingPath_AreRefused()
    {
        var empty = await AddAsync(string.Empty);
        var missing = await AddAsync(Path.Join(_root, "missing"));

        Assert.False(empty.IsSuccessful);
        Assert.Equal(0, missing.Data.Id);
        Assert.Null(missing.Data.CloudId);
        Assert.DoesNotContain(await RootFoldersAsync(), folder => folder.Path == Path.Join(_root, "missing"));
    }

    [Fact]
    public async Task ExcludedSubFolder_ItsFilesAreNoLongerMonitored()
    {
        Write("keep/a.txt", 5);
        Write("skip/b.txt", 10);
        var added = await AddAsync(_root);
        var folders = _container.Resolve<IDataEntityRepository<Folder, long>>();
        var files = _container.Resolve<IDataEntityRepository<File, long>>();
        // The entries discovery makes for the root's sub-folders and their files.
        Folder SubFolder(string name) => new()
        {
            Name = name, Path = Path.Join(_root, name), ParentId = added.Data.Id, MonitoredFolderId = added.Data.Id,
            MonitoringStatus = ManagedFileSystemEntryMonitoringStatus.Monitored, ManagedType = ManagedFileSystemEntryType.MonitoredChild
        };
        var keep = await folders.CreateAsync(SubFolder("keep"));
        var skip = await folders.CreateAsync(SubFolder("skip"));
        foreach (var (folder, name) in new[] { (keep, "a.txt"), (skip, "b.txt") })
            await files.CreateAsync(new File
            {
                Name = name, Path = Path.Join(folder.Path, name), ParentId = folder.Id, MonitoredFolderId = added.Data.Id,
                MonitoringStatus = ManagedFileSystemEntryMonitoringStatus.Monitored, ManagedType = ManagedFileSystemEntryType.Backup
            });

        var excluded = await _service.AddFolderToExclusion(_service.Context.MessageFactory.CreateServiceRequest(this, skip.Id));

        Assert.True(excluded.Data);
        var statuses = (await files.QueryAsync(f => f.MonitoredFolderId == added.Data.Id)).ToDictionary(f => f.Name, f => f.MonitoringStatus);
        Assert.Equal(ManagedFileSystemEntryMonitoringStatus.ManuallyExcluded, statuses["b.txt"]);
        Assert.Equal(ManagedFileSystemEntryMonitoringStatus.Monitored, statuses["a.txt"]);
        Assert.False((await _service.AddFolderToExclusion(_service.Context.MessageFactory.CreateServiceRequest(this, added.Data.Id))).Data);
    }
}
