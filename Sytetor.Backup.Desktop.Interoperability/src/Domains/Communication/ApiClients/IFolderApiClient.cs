using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Folder;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

/// <summary>
/// Contract for folder operations against the cloud service. Most members take both the local
/// folder model and its cloud ID, so the ID passed in decides which cloud node is addressed, not
/// any ID held on the model. Implementations are components bound to the communication context, so
/// they share its connection settings.
/// </summary>
public interface IFolderApiClient : IServiceClient, IComponent<ICommunicationContext>
{
    /// <summary>
    /// Gets cloud root folders.
    /// </summary>
    /// <returns>Cloud root folders.</returns>
    Task<IEnumerable<Folder>> GetFoldersAsync();

    /// <summary>
    /// Gets cloud folders of specified folder.
    /// </summary>
    /// <param name="folderCloudId">Specified folder's CloudId to pull child folders.</param>
    /// <returns>A set of Cloud folders of specified (by its CloudId) folder.</returns>
    Task<IEnumerable<Folder>> SubFoldersAsync(long folderCloudId);

    /// <summary>
    /// Gets folder from cloud.
    /// </summary>
    /// <param name="folder">Folder that should be pulled from cloud.</param>
    /// <param name="folderCloudId">Folder's CloudId.</param>
    /// <returns>Folder that is pulled from cloud.</returns>
    Task<Folder> GetFolderAsync(Folder folder, long folderCloudId);

    /// <summary>
    /// Gets folder information (from the cloud) of the folder.
    /// </summary>
    /// <param name="folder">Sytetor Backup folder.</param>
    /// <param name="folderCloudId">Folder's Cloud ID value</param>
    Task<FolderInfo> GetCloudFolderAsync(Folder folder, long folderCloudId);

    /// <summary>
    /// Gets files of folder
    /// </summary>
    /// <param name="folder">Folder to get files from.</param>
    /// <param name="folderCloudId">Folder's CloudId value.</param>
    /// <returns>A set of files of folder.</returns>
    Task<IEnumerable<File>> GetFilesInFolderAsync(Folder folder, long folderCloudId);

    /// <summary>
    /// Gets all files of folder.
    /// </summary>
    /// <param name="folder">Folder that is pulling Node from.</param>
    /// <param name="folderCloudId">CloudId of Node that it will pull from. </param>
    /// <returns>A set of files of folder.</returns>
    Task<IEnumerable<File>> GetAllFilesInFolderAsync(Folder folder, long folderCloudId);

    /// <summary>
    /// Gets descendant folders of folder.
    /// </summary>
    /// <param name="folder">Folder to get folders from.</param>
    /// <param name="folderCloudId">Folder's CloudId.</param>
    /// <param name="page">Page of requested data.</param>
    /// <returns>Descendant folders of specified folder.</returns>
    Task<IEnumerable<Folder>> GetFolderDescendantsAsync(Folder folder, long folderCloudId, int page);

    /// <summary>
    /// Gets descendant files of folder.
    /// </summary>
    /// <param name="folder">Folder to get files from.</param>
    /// <param name="folderCloudId">Folder's CloudId.</param>
    /// <param name="page">Page of requested data.</param>
    /// <returns>Descendant files of specified folder.</returns>
    Task<IEnumerable<File>> GetFilesOfDescendantsAsync(Folder folder, long folderCloudId, int page);
    
    /// <summary>
    /// Gets subfolders and subfiles of folder.
    /// </summary>
    /// <param name="folder">Folder to get folders from.</param>
    /// <param name="folderCloudId">Folder's CloudId.</param>
    /// <returns>Folders and files of specified folder.</returns>
    Task<IEnumerable<FileSystemEntry>> GetItemsInFolderAsync(Folder folder, long folderCloudId);

    /// <summary>
    /// Sets folder info to cloud. This method calls cloud folder endpoints for saving the folder.
    /// </summary>
    /// <param name="folder">Compatible model of cloud service (like Sytetor cloud service) for folder.</param>
    /// <returns>Standard compatible folder information</returns>
    /// <exception cref="BackupException">If an error occurs during an API call.</exception>
    Task<FolderInfo> CreateFolderAsync(Folder folder);

    /// <summary>
    /// Restores folder on cloud.
    /// </summary>
    /// <param name="folder">Compatible model of cloud service (like Sytetor cloud service) for folder.</param>
    /// <param name="folderCloudId">Sytetor backup model of folder.</param>
    /// <returns>Restore operation result</returns>
    Task<bool> RestoreFolderAsync(Folder folder, long folderCloudId);

    /// <summary>
    /// Reactivates the Folder from cloud.
    /// </summary>
    /// <param name="folder">The folder's database instance.</param>
    /// <param name="folderCloudId">Folder's CloudId to activate.</param>
    /// <returns>Reactivated folder information.</returns>
    Task<FolderInfo> ActivateFolderAsync(Folder folder, long folderCloudId);

    /// <summary>
    /// Updates the folder on cloud.
    /// </summary>
    /// <param name="folder">Folder to update.</param>
    /// <returns>Updated folder.</returns>
    /// <exception cref="BackupException">If an error occurs during an API call.</exception>
    /// <exception cref="ArgumentNullException">If folder is null.</exception>
    Task<Folder> UpdateFolderAsync(Folder folder);

    /// <summary>
    /// Archives folder on cloud.
    /// </summary>
    /// <param name="folderCloudId">Sytetor backup model of folder.</param>
    /// <returns>Operation result</returns>
    /// <exception cref="ArgumentException">If folder is <see langword="null"/>.</exception>
    /// <exception cref="BackupException">If an error occurs during an API call.</exception>
    Task<bool> ArchiveFolderAsync(long folderCloudId);

    /// <summary>
    /// Deletes folder from cloud.
    /// </summary>
    /// <param name="folder">Sytetor backup model of folder.</param>
    /// <returns>Operation result</returns>
    /// <exception cref="ArgumentNullException">If folder is <see langword="null"/>.</exception>
    /// <exception cref="BackupException">If an error occurs during an API call.</exception>
    Task<bool> DeleteFolderAsync(Folder folder, long folderCloudId);

    /// <summary>
    /// Restore folder to local.
    /// </summary>
    Task<bool> DownloadFolderAsync(Folder folder, string? downloadPath = null);

    /// <summary>
    /// Trim the folder operation
    /// </summary>
    Task<Folder> TrimFolderAsync(Folder folder, long folderCloudId);

    /// <summary>
    /// Expand folder operation
    /// </summary>
    Task<Folder> ExpandFolderAsync(Folder folder, long folderCloudId, long monitoredCloudId, long parentCloudId);
}
