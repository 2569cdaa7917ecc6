/*
 * Declares the email backup service bound to IEmailBackupContext. It reads and updates
 * EmailBackupSettings, finds email files, manages which files are monitored, backs them up and
 * downloads chosen versions. Monitored files and transfers are reported as FileTransferItem
 * values, and FileTransferItemInformationOptions sets how much detail they carry. Backups take an
 * array of file ids, and monitored files are added or removed by FileSystemEntryReference.
 * Downloads take a LocatedDomainItemSet of file id and version pairs, and
 * GetEmailFilesDownloadStatusAsync reports on them afterwards. File here means the data-access
 * model File, set by the alias.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service
{
    public interface IEmailBackupService:IService<IEmailBackupContext>
    {
        Task<IServiceResponse<EmailBackupSettings>> GetEmailBackupSettingsAsync(IServiceRequest request);

        Task<IServiceResponse<bool>> UpdateEmailBackupSettingsAsync(IServiceRequest<EmailBackupSettings> request);

        Task<IServiceResponse<IEnumerable<File>>> FindEmailFilesAsync(IServiceRequest request);

        Task<IServiceResponse<IEnumerable<File>>> GetAvailableEmailFilesAsync(IServiceRequest request);

        Task<IServiceResponse<IEnumerable<FileTransferItem>>> GetMonitoredEmailFilesAsync(IServiceRequest<FileTransferItemInformationOptions> request);

        /// <summary>
        /// Takes the id of one monitored file and returns its versions.
        /// </summary>
        Task<IServiceResponse<IEnumerable<FileVersionInfo>>> GetMonitoredEmailFileVersionsAsync(IServiceRequest<long> request);

        Task<IServiceResponse<IEnumerable<FileTransferItem>>> BackupEmailFilesAsync(IServiceRequest<long[]> request);

        Task<IServiceResponse<bool>> AddMonitoredEmailFilesAsync(IServiceRequest<IEnumerable<FileSystemEntryReference>> request);

        Task<IServiceResponse<bool>> RemoveMonitoredEmailFilesAsync(IServiceRequest<IEnumerable<FileSystemEntryReference>> request);

        Task<IServiceResponse<IEnumerable<FileTransferItem>>> DownloadEmailFilesAsync(IServiceRequest<LocatedDomainItemSet<FileIdVersionPair>> request);

        Task<IServiceResponse<IEnumerable<FileTransferItem>>> GetEmailFilesDownloadStatusAsync(IServiceRequest request);
    }
}
