using System.Collections.Generic;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.UsnFile;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

/// <summary>
/// Cloud API for files, their versions and the transfer operations that move them. Ids are
/// cloud-side identifiers. An empty version string is the default for the latest version.
/// </summary>
public interface IUsnFileApiClient
{
    /// <summary>
    /// Gets file versions
    /// </summary>
    Task<IEnumerable<FileVersionInfo>> GetFileVersionsAsync(long id);

    /// <summary>
    /// Gets file full versions
    /// </summary>
    Task<IEnumerable<FileVersionInfo>> GetFileFullVersionsAsync(long id);

    /// <summary>
    /// Gets files
    /// </summary>
    Task<IEnumerable<File>> GetFilesAsync();

    /// <summary>
    /// Creates file
    /// </summary>
    Task<FileInfo> CreateAsync(File file, DatabaseBackupItem databaseBackupItem);

    /// <summary>
    /// Gets file
    /// </summary>
    Task<FileInfo> GetAsync(long id);

    /// <summary>
    /// Deletes file
    /// </summary>
    Task<bool> DeleteAsync(long id);

    /// <summary>
    /// Restores file
    /// </summary>
    Task<bool> RestoreAsycn(long id);

    /// <summary>
    /// Uploads file
    /// </summary>
    Task<FileOperationInfo> UploadFileAsync(File file);

    /// <summary>
    /// Gets metadata download operation
    /// </summary>
    Task<FileDownloadOperationInfo> GetMetadataDownloadOperationAsync(File file, string version = "");

    /// <summary>
    /// Gets download file operation
    /// </summary>
    Task<IEnumerable<UsnFileDownloadOperation>> GetDownloadFileOperationAsync(long cloudId, string version = "");

    /// <summary>
    /// Gets sql file items
    /// </summary>
    Task<PaginationResponse<UsnSqlFileItem>> GetSqlFileItems(UsnSqlFileFilter filter);

    /// <summary>
    /// Verifies usn file
    /// </summary>
    Task<UsnFileVerificationResultInfo> VerifyUsnFileAsync(File file);
}
