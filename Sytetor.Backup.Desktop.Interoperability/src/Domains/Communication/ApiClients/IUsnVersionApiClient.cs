/*
 * Declares creating and updating a cloud version for a local File; both methods take the same
 * DatabaseBackupFileVersionCreateRequest and return a FileVersionInfo asynchronously.
 */
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

/// <summary>
/// Create and update share one signature, so either can be called with the same arguments.
/// </summary>
public interface IUsnVersionApiClient
{
    /// <summary>
    /// Creates version
    /// </summary>
    Task<FileVersionInfo> CreateAsync(
        File file,
        DatabaseBackupFileVersionCreateRequest databaseBackupFileVersionCreateRequest
    );

    /// <summary>
    /// Updates version
    /// </summary>
    Task<FileVersionInfo> UpdateAsync(
        File file,
        DatabaseBackupFileVersionCreateRequest databaseBackupFileVersionCreateRequest
    );
}
