/*
 * Declares the folder-backup file operations over IFolderBackupContext, each returning a Task of
 * IServiceResponse. File and FileVersion are aliased to the data-access File and the folder-backup
 * FileVersion. GetVersionsAsync therefore yields the model type that
 * IFolderBackupObjectFactory.CreateFileVersion builds.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileVersion = Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model.FileVersion;
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service
{
    /// <summary>
    /// Will provide direct access to file operations<br/>
    /// * get local files<br/>
    /// * revert file<br/>
    /// * download version<br/>
    /// </summary>
    public interface IFileService : IService<IFolderBackupContext>
    {
        /// <summary>
        /// Returns one page wrapped in PaginationResponse, the same shape that
        /// CreateFilesPageResponse builds.
        /// </summary>
        Task<IServiceResponse<PaginationResponse<File>>> GetFilesAsync(IServiceRequest<FilesRequest> request);
        Task<IServiceResponse<bool>> RevertFileAsync(IServiceRequest<RevertFileRequest> request);
        Task<IServiceResponse<bool>> DownloadVersionAsync(IServiceRequest<DownloadVersionRequest> request);
        /// <summary>
        /// Keyed by a single long, unlike the request objects the other methods take.
        /// </summary>
        Task<IServiceResponse<IEnumerable<FileVersion>>> GetVersionsAsync(IServiceRequest<long> request);
    }
}
