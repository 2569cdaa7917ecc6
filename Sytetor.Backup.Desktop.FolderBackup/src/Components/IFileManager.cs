/*
 * Declares the folder-backup component that handles single backed-up files: adding, updating,
 * versioning, restoring, deleting, renaming, moving, reverting and downloading versions. Several
 * operations have overloads taking either a File model or a long file id. Most accept an optional
 * cancellation token that defaults to none. It also consumes file-system change events, pages
 * through stored files and clears outdated records.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.FolderBackup.Components
{
    
    public interface IFileManager : IComponent<IFolderBackupContext>
    {
        
        /// <summary>
        /// Add, update and upload-version creation all yield a GetVersionReadyEvent rather than the
        /// File itself.
        /// </summary>
        Task<GetVersionReadyEvent> AddAsync(File file, CancellationToken ct = default);

        
        Task<GetVersionReadyEvent> UpdateAsync(File file, CancellationToken ct = default);

        
        /// <summary>
        /// Unlike AddAsync and UpdateAsync, this call takes explicit createVersion and publishEvent
        /// switches.
        /// </summary>
        Task<GetVersionReadyEvent> CreateUploadVersionAsync(File file, bool createVersion, bool publishEvent, CancellationToken ct = default);

        
        Task<File> RestoreAsync(File file, CancellationToken ct = default);

        
        /// <summary>
        /// The hard-delete switch defaults to false, so callers must opt in explicitly to enforce
        /// it.
        /// </summary>
        Task DeleteAsync(File file, bool enforceLocalHardDelete = false, CancellationToken ct = default);

        
        Task DeleteFromLocalAsync(File file, bool enforceHardDelete = false, CancellationToken ct = default);

        
        Task<File> RenameAsync(File file, string newPath, CancellationToken ct = default);

        
        Task<File> RenameAsync(long fileId, string newPath, CancellationToken ct = default);

        
        /// <summary>
        /// Unlike most members here, the two move operations take no cancellation token and report
        /// their outcome as a bool.
        /// </summary>
        Task<bool> MoveFileAsync(File movedFile, Folder destinationFolder);

        
        Task<bool> MoveFileExtendedAsync(File file, Folder destinationFolder, bool activateFile);

        
        Task<IEnumerable<FileVersion>> GetVersionsAsync(long fileId, CancellationToken ct = default);

        
        Task<IEnumerable<FileVersion>> GetVersionsAsync(File file, CancellationToken ct = default);

        
        Task<File> RevertFileAsync(File file, int versionNumber, CancellationToken ct = default);

        
        Task<File> RevertFileAsync(long fileId, int versionNumber, CancellationToken ct = default);

        
        Task DownloadVersionAsync(File file, int versionNumber, string destination, CancellationToken ct = default);

        
        Task DownloadVersionAsync(long fileId, int versionNumber, string destination, CancellationToken ct = default);

        
        Task HandleChangeAsync(FileSystemChangeEvent arg, CancellationToken ct = default);
        
        
        /// <summary>
        /// The isDeleted switch defaults to false, and unlike its neighbours this call takes no
        /// cancellation token.
        /// </summary>
        Task<PaginationResponse<File>> GetFiles(PaginationRequest paginationRequest, bool isDeleted = false);
        
        
        Task ClearOutdatedFilesAsync();

        Task<File> EnsureFileAsync(File file);

        /// <summary>
        /// saveChange must be supplied here, while the token stays optional.
        /// </summary>
        Task<File> ResetFileLocallyAsync(File file, bool saveChange, CancellationToken ct=default);
    }
}
