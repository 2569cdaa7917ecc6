/*
 * Gathers the application's domain services behind one interface, with one typed, get-only
 * property per service plus the Autofac lifetime scope. A holder of an IServiceStore can reach the
 * installation, initialization, runtime, communication, configuration, data access, backup, file
 * system, archive, transfer, scheduling and version management services without taking each one as
 * a separate dependency.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;

public interface IServiceStore
{
    /// <summary>
    /// An Autofac ILifetimeScope can resolve registrations beyond the typed properties here, and by
    /// default it disposes the disposable components it created when the scope itself is disposed.
    /// </summary>
    public ILifetimeScope ServiceScope { get; }
    
    public IInstallationService InstallationService { get; }
    
    public IInitializationService InitializationService { get; }
    
    public IRuntimeService RuntimeService { get; }
    
    public ICommunicationService CommunicationService { get; }
    
    public IConfigurationService ConfigurationService { get; }
    
    public IDataAccessService DataAccessService { get; }
    
    public IDatabaseBackupService DatabaseBackupService { get; }
    
    public IEmailBackupService EmailBackupService { get; }
    
    /// <summary>
    /// File system access is split between a discovery service and a search service, and transfer
    /// is split between separate download and upload services.
    /// </summary>
    public IFileSystemDiscoveryService FileSystemDiscoveryService { get; }
    
    public IFileSystemSearchService FileSystemSearchService { get; }
    
    public IArchiveService ArchiveService { get; }
    
    public IFileDownloadService FileDownloadService { get; }
    
    public IFileUploadService FileUploadService { get; }
    
    public ITaskSchedulingService TaskSchedulingService { get; }
    
    public IVersionManagementService VersionManagementService { get; }
    
    public IFolderBackupService FolderBackupService { get; }
}
