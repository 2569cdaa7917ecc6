/*
 * Database component that tests a connection, lists database names and backs up a single database
 * item, each from the same connection info. BackupDbAsync returns a backup item and takes an
 * optional cancellation token that defaults to none.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Components
{
    public interface IDbManager
        : IComponent<IDatabaseBackupContext>
    {
        Task<ConnectionTestResult> CheckConnectionAsync(DatabaseConnectionInfo info);

        Task<IEnumerable<string>> GetDbListAsync(DatabaseConnectionInfo info);

        Task<DatabaseBackupItem> BackupDbAsync(DatabaseConnectionInfo info, DatabaseBackupItem db, CancellationToken ct = default);
    }
}
