/*
 * Declares the client for SQL backup files in the cloud. It lists and fetches files and their
 * versions, creates a file linked to a DatabaseBackupItem, updates, deletes, uploads, downloads,
 * and fetches signatures.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients
{
    using Base.Encapsulation.Component;
    using Context;
    using DataAccess.Model;
    using Model;
    using Model.ApiContract.File;
    using File = DataAccess.Model.File;

    public interface IDatabaseBackupFileApiClient : IServiceClient, IComponent<ICommunicationContext>
    {
        Task<IEnumerable<FileInfo>> GetSqlFilesAsync();
        Task<FileInfo> GetSqlFileAsync(long sqlFileCloudId);
        Task<IEnumerable<FileVersionInfo>> GetSqlFileVersionsAsync(long sqlFileCloudId);
        Task<FileInfo> CreateSqlFileAsync(File sqlFile, DatabaseBackupItem databaseBackupItem);
        Task<FileInfo> UpdateSqlFileAsync(File sqlFile);
        Task<bool> DeleteSqlFileAsync(long sqlFileCloudId);
        /// <summary>
        /// Downloads choose a version by versionId, while the signature call below chooses one by
        /// versionNumber; without either argument, no version is specified.
        /// </summary>
        Task<FileDownloadInfo> DownloadSqlFileAsync(long sqlFileCloudId, long versionId);
        Task<FileDownloadInfo> DownloadSqlFileAsync(long sqlFileCloudId);
        Task<FileOperationInfo> UploadFileAsync(File file);
        Task<FileOperationInfo> DownloadSqlFileSignatureAsync(long sqlFileCloudId);
        Task<FileOperationInfo> DownloadFileSignatureAsync(long sqlFileCloudId, long versionNumber);
    }
}
