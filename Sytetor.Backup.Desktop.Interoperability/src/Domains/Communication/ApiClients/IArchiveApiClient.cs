/*
 * Declares the archive service client, a service client and communication component. Its
 * asynchronous calls list, create, fetch and delete archives, archive local folders and files,
 * upload archive files, download archived folders and files, and finish an archive.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients
{
    using Base.Encapsulation.Component;
    using Context;
    using DataAccess.Model;
    using Model;
    using Model.ApiContract;

    public interface IArchiveApiClient : IServiceClient, IComponent<ICommunicationContext>
    {
        Task<IEnumerable<ArchiveInfo>> GetArchivesAsync();
        Task<ArchiveInfo> CreateArchiveAsync();
        Task<ArchiveInfo> GetArchiveAsync(long archiveCloudId);
        Task<IEnumerable<ArchiveItemInfo>> GetArchiveItemsAsync(long folderId);
        /// <summary>
        /// ArchiveFolderAsync returns an ArchiveFolderInfo, while ArchiveSubFolderAsync takes the
        /// same Folder type but returns an ArchiveItemInfo.
        /// </summary>
        Task<ArchiveFolderInfo> ArchiveFolderAsync(Folder folder);
        Task<IEnumerable<ArchiveItemInfo>> GetArchiveFoldersAsync();
        Task<bool> DeleteArchiveAsync(long archiveId);
        Task<ArchiveItemInfo> GetArchiveFolderAsync(long folderId);
        Task<IEnumerable<ArchiveItemInfo>> GetArchiveFilesAsync();
        Task<ArchiveItemInfo> GetArchiveFileAsync(long fileId);
        Task<ArchiveItemInfo> ArchiveSubFolderAsync(Folder folder);
        Task<ArchiveFileInfo> ArchiveFileAsync(File file);
        Task<bool> UploadArchiveFileAsync(ArchiveItemInfo archiveItem);
        /// <summary>
        /// Both download calls take an optional downloadPath that defaults to null and report a
        /// bool.
        /// </summary>
        Task<bool> DownloadArchiveFolderAsync(ArchiveItemInfo folder, string? downloadPath = null);
        Task<bool> DownloadArchiveFileAsync(ArchiveItemInfo file, string? downloadPath = null);
        Task<ArchiveInfo> FinishArchiveProcessAsync(ArchiveInfo archive);
    }
}
