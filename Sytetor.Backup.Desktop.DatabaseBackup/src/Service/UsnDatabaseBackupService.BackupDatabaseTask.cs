/*
 * Supplies the explicit IUsnDatabaseBackupService implementation of BackupDatabaseTask in this
 * part of the partial service class, and makes this assembly's internal members visible to the
 * Sytetor.Backup.Desktop.MultichannelService assembly.
 */
using System.Runtime.CompilerServices;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;

[assembly: InternalsVisibleTo("Sytetor.Backup.Desktop.MultichannelService")]

namespace Sytetor.Backup.Desktop.DatabaseBackup.Service;

public partial class UsnDatabaseBackupService : ServiceBase<IDatabaseBackupContext>, IUsnDatabaseBackupService
{
    #region IUsnDatabaseBackupService Members
    /// <summary>
    /// Runs its body through TryServiceResponseAsync with false as the second argument; the body
    /// ignores the request and yields true.
    /// </summary>
    async Task<IServiceResponse<bool>> IUsnDatabaseBackupService.BackupDatabaseTask(IServiceRequest<long> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            return true;
        }, false);
    } 
    #endregion
}
