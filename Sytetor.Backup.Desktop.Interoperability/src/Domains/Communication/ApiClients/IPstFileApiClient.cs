using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.EmailBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

/// <summary>
/// Contract for mailbox archive (PST) files and their versions in the cloud. The file calls address
/// a file by its cloud ID. The download and signature methods are overloaded: without a version
/// argument they target the file as a whole, and with one they target that specific version. Create
/// and update take local models and return the cloud's copy.
/// </summary>
public interface IPstFileApiClient : IServiceClient, IComponent<ICommunicationContext>
{
    /// <summary>
    /// Gets cloud pst files of user.
    /// </summary>
    /// <returns>Pst files of user.</returns>
    Task<IEnumerable<EmailBackupFileInfo>> GetPstFilesAsync();

    /// <summary>
    /// Gets cloud pst file by file cloud id.
    /// </summary>
    /// <param name="emailBackupFileCloudId">Sytetor backup file CloudId.</param>
    /// <returns>Pst file</returns>
    Task<EmailBackupFileInfo> GetPstFileAsync(long emailBackupFileCloudId);

    /// <summary>
    /// Gets cloud pst file versions info by pst file cloud id.
    /// </summary>
    /// <param name="emailBackupFileCloudId">Cloudid of pst file</param>
    /// <returns>Versions of specific pst file</returns>
    Task<IEnumerable<FileVersionInfo>> GetPstFileVersionsAsync(long emailBackupFileCloudId);

    /// <summary>
    /// Create pst file in cloud.
    /// </summary>
    /// <param name="emailBackupFile">Sytetor backup model of file.</param>
    /// <param name="scheduleItemId">Cloud id of the schedule item the file belongs to.</param>
    /// <returns>Information of transferred file.</returns>
    Task<EmailBackupFileInfo> CreatePstFileAsync(File emailBackupFile, long scheduleItemId);

    /// <summary>
    /// Updates pst file in cloud.
    /// </summary>
    /// <param name="emailBackupFile">Sytetor backup model of file.</param>
    /// <param name="scheduleItemId">Cloud id of the schedule item the file belongs to.</param>
    /// <returns>Information of transferred file.</returns>
    Task<EmailBackupFileInfo> UpdatePstFileAsync(File emailBackupFile, long scheduleItemId);

    /// <summary>
    /// Deletes file from cloud.
    /// </summary>
    /// <param name="emailBackupFileCloudId">CloudId of file on cloud.</param>
    /// <returns>Information of transferred file.</returns>
    Task<bool> DeletePstFileAsync(long emailBackupFileCloudId);

    /// <summary>
    /// Creates of file version.
    /// </summary>
    /// <param name="emailBackupFileVersion">PST file version.</param>
    /// <returns>New cloud instance of file version.</returns>
    Task<FileVersionInfo> CreatePstFileVersionAsync(FileVersion emailBackupFileVersion);

    /// <summary>
    /// Updates file version on cloud backend.
    /// </summary>
    /// <param name="emailBackupFileVersion">New state of file version.</param>
    /// <returns>New cloud instance of file version.</returns>
    Task<FileVersionInfo> UpdatePstFileVersionAsync(FileVersion emailBackupFileVersion);

    /// <summary>
    /// Downloads the backup by file cloud ID
    /// </summary>
    /// <param name="emailBackupFileCloudId">The CloudId of the file.</param>
    /// <param name="versionId">Then VersionId of the file.</param>
    /// <returns>An operation containing the backup's snapshot of the file.</returns>
    Task<FileDownloadInfo> DownloadPstFileAsync(long emailBackupFileCloudId, long versionId);

    /// <summary>
    /// Downloads the backup by file cloud ID
    /// </summary>
    /// <param name="emailBackupFileCloudId">CloudId of Sytetor backup model of backup file.</param>    
    /// <returns>Data of operation</returns>
    Task<FileDownloadInfo> DownloadPstFileAsync(long emailBackupFileCloudId);

    /// <summary>
    /// Uploads the PST File.
    /// </summary>
    /// <param name="emailBackupFileCloudId">The PST file's cloud ID.</param>
    Task<FileOperationInfo> UploadPstFileAsync(long emailBackupFileCloudId);

    /// <summary>
    /// Downloads signature file of file wiht given CloudId
    /// </summary>
    /// <param name="pstFileCloudId">File cloudid for signature</param>
    Task<FileOperationInfo> DownloadPstFileSignatureAsync(long pstFileCloudId);

    /// <summary>
    /// Downloads signature file of file wiht given CloudId, VersionId
    /// </summary>
    /// <param name="pstFileCloudId">File cloudid for signature</param>
    /// <param name="versionNumber">Version number for singnature</param>
    Task<FileOperationInfo> DownloadPstFileSignatureAsync(long pstFileCloudId, long versionNumber);

    /// <summary>
    /// Schedule items record, per PST file, whether its backup is enabled and how its last run
    /// ended.
    /// </summary>
    Task<IEnumerable<EmailBackupScheduleItemInfo>> GetPstScheduleItemsAsync();
    Task<EmailBackupScheduleItemInfo> GetPstScheduleItemAsync(long scheduleItemId);
    Task<EmailBackupScheduleItemInfo> CreatePstScheduleItemAsync(EmailBackupScheduleItemInfo scheduleItemInfo);
    Task<EmailBackupScheduleItemInfo> UpdatePstScheduleItemAsync(EmailBackupScheduleItemInfo scheduleItemInfo);

    /// <summary>
    /// Tells the service that the current e-mail backup session has ended.
    /// </summary>
    Task<bool> CompleteScheduleAsync();
}
