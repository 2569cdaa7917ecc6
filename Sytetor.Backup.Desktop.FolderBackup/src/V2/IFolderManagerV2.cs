/*
 * Declares the second-generation folder-backup component that manages folders: adding, deleting,
 * reactivating, trimming and expanding them, listing their files and subfolders, and computing
 * total and versioned sizes. It also handles file-system change events, links local folders to
 * their cloud records and checks how a folder relates to ongoing local delete tasks. Most calls
 * take an optional cancellation token.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Folder;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using Folder = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Folder;

namespace Sytetor.Backup.Desktop.FolderBackup.V2
{
    public interface IFolderManagerV2 : IComponent<IFolderBackupContext>
    {
        /// <summary>
        /// AddAsync, TrimAsync and ExpandAsync return a nullable Folder, so callers must be ready
        /// for null.
        /// </summary>
        Task<Folder?> AddAsync(Folder folder, CancellationToken ct = default);
        /// <summary>
        /// deleteFromCloud defaults to true, so callers must pass false explicitly to turn it off.
        /// </summary>
        Task DeleteAsync(Folder folder, bool deleteFromCloud = true, CancellationToken ct = default);
        /// <summary>
        /// Both listings take a long folder id and default recursive to false.
        /// </summary>
        Task<IEnumerable<File>> GetFilesAsync(long folderId, bool recursive = false, CancellationToken ct = default);
        Task<IEnumerable<Folder>> GetFoldersAsync(long folderId, bool recursive = false, CancellationToken ct = default);
        Task<PaginationResponse<File>> GetFilteredFilesAsync(FilterRequest request, CancellationToken ct = default);
        Task<long> CalculateTotalLengthAsync(long folderId, CancellationToken ct = default);
        Task<long> CalculateVersionedLengthAsync(long folderId, CancellationToken ct = default);
        Task HandleChangeAsync(FileSystemChangeEvent arg, CancellationToken ct = default);
        Task<Folder> ReactivateAsync(Folder folder, bool verifyParents, CancellationToken ct = default);
        Task<IEnumerable<Folder>> GetPolicyFolders(bool useNewMethodology);
        Task<Folder?> TrimAsync(Folder folder, CancellationToken token = default);
        Task<Folder?> ExpandAsync(Folder folder, CancellationToken token = default);
        Task ClearOutdatedFolderAsync();
        
        Task DeleteFromLocalAsync(Folder folder, CancellationToken ct = default);

        /// <summary>
        /// The two overloads differ in taking either a folder id or a Folder model.
        /// </summary>
        Task<RelationResultType> GetRelationToOngoingLocalDeleteTasksAsync(long folderId);
        Task<RelationResultType> GetRelationToOngoingLocalDeleteTasksAsync(Folder folder);

        Task<FolderInfo> GetCloudFolderAsync(Folder folder);
        Task<FolderInfo> GetCloudFolderByLocalIdAsync(long folderId);

        Task<Folder> EnsureFolderAsync(Folder folder);
    }
}
