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
using Sytetor.Backup.Desktop.FolderBackup;
using Sytetor.Backup.Desktop.FolderBackup.Components;
using Sytetor.Backup.Desktop.FolderBackup.Components.DataCorrection;
using Sytetor.Backup.Desktop.FolderBackup.Components.Diagnostics;
using Sytetor.Backup.Desktop.FolderBackup.Components.FileSystem;
using Sytetor.Backup.Desktop.FolderBackup.Configurations;
using Sytetor.Backup.Desktop.FolderBackup.Contexts;
using Sytetor.Backup.Desktop.FolderBackup.Factories;
using Sytetor.Backup.Desktop.FolderBackup.Services;
using Sytetor.Backup.Desktop.FolderBackup.V2;
using Sytetor.Backup.Desktop.FolderBackup.V2.SynchronizationStrategies;
using Sytetor.Backup.Desktop.Synchronization;
using Sytetor.Backup.Desktop.Synchronization.Components.Download;
using Sytetor.Backup.Desktop.Synchronization.Components.Upload;
using Sytetor.Backup.Desktop.Synchronization.Configurations;
using Sytetor.Backup.Desktop.Synchronization.Contexts;
using Sytetor.Backup.Desktop.Synchronization.Factories;
using Sytetor.Backup.Desktop.Synchronization.Services;
using Sytetor.Backup.Desktop.VersionManager;
using Sytetor.Backup.Desktop.VersionManager.Components.BinaryDiff;
using Sytetor.Backup.Desktop.VersionManager.Components.VersionManagement;
using Sytetor.Backup.Desktop.VersionManager.Contexts;
using Sytetor.Backup.Desktop.VersionManager.Factories;
using Sytetor.Backup.Desktop.VersionManager.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.VSS;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Components.Download;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using SynchronizationContext = Sytetor.Backup.Desktop.Synchronization.Contexts.SynchronizationContext;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using Folder = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Folder;

namespace Sytetor.Backup.Desktop.Tests.FolderBackup;

/// <summary>
/// The registrations of 015 Startup.RegisterFolderBackup, RegisterFileSystemModule,
/// RegisterSynchronizationModule (but FileDownloadService, which no file holds yet) and
/// RegisterVersionManagement, as the agent makes them.
/// </summary>
internal static class FolderBackupHost
{
    public static void RegisterFolderBackup(ContainerBuilder builder)
    {
        builder.RegisterType<EmptyFolderFilter>().As<IFolderFilter>().SingleInstance();
        builder.RegisterType<EmptyFileFilter>().As<IFileFilter>().SingleInstance();
        builder.RegisterType<FolderMonitor>().As<IFolderMonitor>().SingleInstance();
        builder.RegisterType<FolderBackupEventFactory>().As<IFolderBackupEventFactory>().SingleInstance();
        builder.RegisterType<FolderBackupMessageFactory>().As<IFolderBackupMessageFactory>().SingleInstance();
        builder.RegisterType<FolderBackupObjectFactory>().As<IFolderBackupObjectFactory>().SingleInstance();
        builder.RegisterType<FolderBackupContext>().As<IFolderBackupContext>().SingleInstance();
        builder.RegisterType<FileManager>().As<IFileManager>().SingleInstance();
        builder.RegisterType<FileService>().As<IFileService>().SingleInstance();
        builder.RegisterType<FolderBackupModule>().As<IFolderBackupModule>().SingleInstance();
        builder.RegisterType<RestoreManager>().As<IRestoreManager>().SingleInstance();
        builder.RegisterType<ReinstallService>().As<IReinstallService>().SingleInstance();
        builder.RegisterInstance(new FolderConfiguration()).As<IFolderConfiguration>().SingleInstance();
        builder.RegisterInstance(new FileEventBlockingConfiguration()).As<IFileEventBlockingConfiguration>().SingleInstance();
        builder.RegisterType<FolderManagerV2>().As<IFolderManagerV2>().SingleInstance();
        builder.RegisterType<FolderBackupServiceV2>().As<IFolderBackupService>().SingleInstance();
        builder.RegisterType<FolderRepairSynchronizationStrategy>().As<IFolderRepairSynchronizationStrategy>().SingleInstance();
        builder.RegisterType<DifferentialSynchronizationStrategy>().As<IDifferentialSynchronizationStrategy>().SingleInstance();
        builder.RegisterType<RegularSynchronizationDiagnosticTaskHandler>().AsSelf().SingleInstance();
        builder.RegisterType<FileManager>().As<IExceptionProcessor<File>>().SingleInstance();
        builder.RegisterType<FolderManagerV2>().As<IExceptionProcessor<Folder>>().SingleInstance();
    }

    public static void RegisterFileSystemModule(ContainerBuilder builder)
    {
        builder.RegisterType<FileSystemModule>().As<IFileSystemModule>().SingleInstance();
        builder.RegisterType<FileSystemContext>().As<IFileSystemContext>().SingleInstance();
        builder.RegisterType<FileSystemObjectFactory>().As<IFileSystemObjectFactory>().SingleInstance();
        builder.RegisterType<FileSystemMessageFactory>().As<IFileSystemMessageFactory>().SingleInstance();
        builder.RegisterType<FileSystemEventFactory>().As<IFileSystemEventFactory>().SingleInstance();
        builder.RegisterType<FileSystemDiscoveryService>().As<IFileSystemDiscoveryService>().SingleInstance();
        builder.RegisterType<FileSystemSearchService>().As<IFileSystemSearchService>().SingleInstance();
        builder.RegisterType<FileExceptionHistoryService>().As<IFileExceptionHistoryService>().SingleInstance();
        builder.RegisterType<DefaultFileSystemSearchProvider>().As<IFileSystemSearchProvider>().AsSelf().SingleInstance();
        builder.RegisterType<WindowsDiskManager>().As<IDiskManager>().SingleInstance();
        builder.RegisterType<FileSystemEntryFilterer>().As<IFileSystemEntryFilterer>().SingleInstance();
        builder.RegisterType<FileSystemEntryManager>().As<IFileSystemEntryManager>().InstancePerDependency();
        builder.RegisterType<PhysicalFileSystemDiscoverer>().As<IPhysicalFileSystemDiscoverer>().SingleInstance();
        builder.RegisterType<FileSystemIndexFixer>().As<IFileSystemIndexFixer>().SingleInstance();
    }

    public static void RegisterSynchronizationModule(ContainerBuilder builder)
    {
        builder.RegisterType<FileDownloader>().AsSelf().As<IFileDownloader>().SingleInstance();
        builder.RegisterType<FileDownloaderFactory>().As<IFileDownloaderFactory>().SingleInstance();
        builder.RegisterType<SinglePartUploader>().InstancePerDependency();
        builder.RegisterType<MultiPartUploader>().InstancePerDependency();
        builder.RegisterType<UsnMultiPartUploader>().InstancePerDependency();
        builder.RegisterType<SinglePartUploaderSimple>().InstancePerDependency();
        builder.RegisterType<FileUploaderFactory>().As<IFileUploaderFactory>().SingleInstance();
        builder.RegisterType<SynchronizationContext>().As<ISynchronizationContext>().SingleInstance();
        builder.RegisterType<SynchronizationObjectFactory>().As<ISynchronizationObjectFactory>().SingleInstance();
        builder.RegisterType<SynchronizationMessageFactory>().As<ISynchronizationMessageFactory>().SingleInstance();
        builder.RegisterType<SynchronizationEventFactory>().As<ISynchronizationEventFactory>().SingleInstance();
        builder.RegisterType<SynchronizationServiceMessageFactory>().As<ISynchronizationServiceMessageFactory>().SingleInstance();
        builder.RegisterType<SynchronizationServiceContext>().As<ISynchronizationServiceContext>().SingleInstance();
        builder.RegisterType<FileUploadService>().As<IFileUploadService>().SingleInstance();
        builder.RegisterType<SynchronizationModule>().As<ISynchronizationModule>().SingleInstance();
        builder.RegisterInstance(new SynchronizationConfiguration()).As<ISynchronizationConfiguration>().SingleInstance();
    }

    public static void RegisterVersionManagement(ContainerBuilder builder)
    {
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
        builder.RegisterType<VersionManagementModule>().As<IVersionManagementModule>().SingleInstance();
        builder.RegisterInstance(new OctoDiffConfig()).SingleInstance();
        if (OperatingSystem.IsWindows())
        {
        builder.RegisterType<VSSHelper>().As<IVSSHelper>().SingleInstance();
        }
        else
        {
        builder.RegisterType<DummyVssHelper>().As<IVSSHelper>().SingleInstance();
        }
    }
}
