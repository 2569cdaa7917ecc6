/*
 * Declares the folder-backup service over IFolderBackupContext. It manages root and excluded
 * folders, adding and removing them, listing files and folders, archive and restore, and starting
 * synchronizations. Most methods take an IServiceRequest payload and return a Task of
 * IServiceResponse. The payloads come from the domain factories: RootFoldersQuery from
 * IFolderBackupMessageFactory, AddFolderRequest and RemoveFolderRequest from
 * IFolderBackupObjectFactory. Folder, File and RestoreTask are aliased to the data-access model
 * types.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Folder = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Folder;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using RestoreTask = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.RestoreTask;
using System.Linq;
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service
{
    public interface IFolderBackupService : IService<IFolderBackupContext>
    {
        /// <summary>
        /// If cloud verification is active, UploadedFiles are 100% sent to the cloud.
        /// </summary>
        bool VerifyUpload
        {
            // Settable at runtime, so callers can switch upload verification on or off between
            // calls.
            get; set;
        }
        /// <summary>
        /// Returns true if there is any sync ongoing.
        /// </summary>
        bool HasOngoingSync
        {
            // Read-only, so callers can test it but cannot change it.
            get;
        }
        Task<IServiceResponse<IEnumerable<MonitoredFolder>>> GetRootFoldersAsync(IServiceRequest<RootFoldersQuery> request);
        Task<IServiceResponse<IEnumerable<MonitoredFolder>>> GetExcludedFoldersAsync(IServiceRequest request);
        Task<IServiceResponse<Folder>> AddAsync(IServiceRequest<AddFolderRequest> request);
        Task<IServiceResponse<bool>> RemoveAsync(IServiceRequest<RemoveFolderRequest> request);
        /// <summary>
        /// Takes no request, unlike the add and remove calls, so it carries no folder or criteria.
        /// </summary>
        Task<IServiceResponse<bool>> ManualSynchronizeAsync();
        /// <summary>
        /// Both GetFilesAsync overloads list files. One is keyed by a long and returns a plain
        /// sequence; the FilterRequest overload returns a PaginationResponse page.
        /// </summary>
        Task<IServiceResponse<IEnumerable<File>>> GetFilesAsync(IServiceRequest<long> request);
        Task<IServiceResponse<PaginationResponse<File>>> GetFilesAsync(IServiceRequest<FilterRequest> request);
        Task<IServiceResponse<IEnumerable<Folder>>> GetFoldersAsync(IServiceRequest<long> request);
        Task<IServiceResponse<bool>> InitArchiveAsync(IServiceRequest<long> request);
        Task<IServiceResponse<bool>> InitRestoreAsync(IServiceRequest<RestoreFolderRequest> request);
        /// <summary>
        /// Takes no request, so it returns restore tasks without any filter.
        /// </summary>
        Task<IServiceResponse<IEnumerable<RestoreTask>>> GetRestoreTasksAsync();
        /// <summary>
        /// This method and the next form a pair keyed by a long, one adding to the exclusion list
        /// and one removing from it.
        /// </summary>
        Task<IServiceResponse<bool>> AddFolderToExclusion(IServiceRequest<long> request);
        Task<IServiceResponse<bool>> RemoveFolderFromExclusion(IServiceRequest<long> request);
        /// <summary>
        /// Will trigger a new Sync based on a requested criteria.
        /// </summary>
        Task<IServiceResponse<bool>> StartCustomSynchronizationAsync(IServiceRequest<SynchronizationRequest> request);

        /// <summary>
        /// Will set the local LastModified date on folders using information received from the cloud
        /// </summary>
        Task<IServiceResponse<bool>> SyncMonitoredFolderLastModifyDates(IServiceRequest request);
    }
}
