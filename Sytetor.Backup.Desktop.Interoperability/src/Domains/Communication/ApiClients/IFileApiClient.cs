/*
 * Declares the cloud file client. Its calls list, fetch, create, update, move, restore, delete,
 * upload and download files, and fetch signatures. Most calls take the local File together with
 * its cloud id.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients
{
    using Base.Encapsulation.Component;
    using Context;
    using DataAccess.Model;
    using Model;
    using Model.ApiContract.File;
    using File = DataAccess.Model.File;

    public interface IFileApiClient : IServiceClient, IComponent<ICommunicationContext>
    {
        /// <summary>
        /// Unlike the other reads, this one returns data access File models rather than FileInfo
        /// contracts.
        /// </summary>
        Task<IEnumerable<File>> GetFilesAsync();
        Task<FileInfo> GetFileAsync(File file, long fileCloudId);
        Task<IEnumerable<FileVersionInfo>> GetFileVersionsAsync(File file, long fileCloudId);
        Task<FileInfo> CreateFileAsync(File file);
        Task<FileInfo> UpdateFileAsync(File file);
        /// <summary>
        /// Moves the file under the folder with the given cloud id; activateFile is passed through
        /// as a flag.
        /// </summary>
        Task<FileInfo> MoveFileAsync(File file, long fileCloudId, long folderCloudId, bool activateFile);
        Task<bool> RestoreFileAsync(File file, long fileCloudId);
        Task<bool> DeleteFileAsync(File file, long fileCloudId);
        Task<FileOperationInfo> UploadFileAsync(File file);
        /// <summary>
        /// This overload picks a version by id; the next one takes only the file.
        /// </summary>
        Task<FileDownloadInfo> DownloadFileAsync(File file, long versionId);
        Task<FileDownloadInfo> DownloadFileAsync(File file);
        Task<FileOperationInfo> DownloadFileSignatureAsync(long fileCloudId);
        Task<FileOperationInfo> DownloadFileSignatureAsync(long fileCloudId,long versionNumber);
    }
}
