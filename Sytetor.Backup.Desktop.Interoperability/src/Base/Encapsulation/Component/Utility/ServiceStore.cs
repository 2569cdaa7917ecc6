/*
 * Gives named access to application services by resolving each one from the Autofac lifetime scope
 * passed to the constructor. Every property calls Resolve on each read and keeps nothing, so
 * whether two reads return the same object depends on how that service was registered in the
 * container. Resolving a service that has no registration throws from Autofac.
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
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility
{
    public class ServiceStore : IServiceStore
    {
        /// <summary>
        /// Keeps only the scope; no service is resolved until a property is read, and the scope
        /// must not be disposed while these properties are still in use.
        /// </summary>
        public ServiceStore(ILifetimeScope serviceScope)
        {
            ServiceScope = serviceScope;
        }

        /// <summary>
        /// Exposed so callers can resolve services not listed here from the same scope; any
        /// disposable components it creates for those calls are tracked and disposed by the scope,
        /// not by this class.
        /// </summary>
        public ILifetimeScope ServiceScope { get; }

        /// <summary>
        /// Each property resolves again on every access, so a caller that needs one object
        /// repeatedly should keep the returned reference rather than read the property again,
        /// unless the registration makes the instance shared.
        /// </summary>
        public IInstallationService InstallationService => ServiceScope.Resolve<IInstallationService>();

        public IInitializationService InitializationService => ServiceScope.Resolve<IInitializationService>();

        public IRuntimeService RuntimeService => ServiceScope.Resolve<IRuntimeService>();

        public ICommunicationService CommunicationService => ServiceScope.Resolve<ICommunicationService>();

        public IConfigurationService ConfigurationService => ServiceScope.Resolve<IConfigurationService>();

        public IDataAccessService DataAccessService => ServiceScope.Resolve<IDataAccessService>();

        public IDatabaseBackupService DatabaseBackupService => ServiceScope.Resolve<IDatabaseBackupService>();

        public IEmailBackupService EmailBackupService => ServiceScope.Resolve<IEmailBackupService>();

        public IFileSystemDiscoveryService FileSystemDiscoveryService => ServiceScope.Resolve<IFileSystemDiscoveryService>();

        public IFileSystemSearchService FileSystemSearchService => ServiceScope.Resolve<IFileSystemSearchService>();

        public IArchiveService ArchiveService => ServiceScope.Resolve<IArchiveService>();

        public IFileDownloadService FileDownloadService => ServiceScope.Resolve<IFileDownloadService>();

        public IFileUploadService FileUploadService => ServiceScope.Resolve<IFileUploadService>();

        public ITaskSchedulingService TaskSchedulingService => ServiceScope.Resolve<ITaskSchedulingService>();

        public IVersionManagementService VersionManagementService => ServiceScope.Resolve<IVersionManagementService>();

        public IFolderBackupService FolderBackupService => ServiceScope.Resolve<IFolderBackupService>();

    }
}
