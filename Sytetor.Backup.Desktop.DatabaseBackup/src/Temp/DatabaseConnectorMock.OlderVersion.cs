/*
 * Implements the database connector by reporting every connection test as successful and handing
 * database listing and backup creation to the injected MsSqlManager. The task-based listing
 * overload and the backup call both pass null connection info, so the manager's handling of that
 * null decides their results.
 */
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Temp
{
    public class DatabaseConnectorMock : IDatabaseConnector
    {

        private readonly MsSqlManager _msSqlManager;

        public DatabaseConnectorMock(MsSqlManager msSqlManager)
        {
            _msSqlManager = msSqlManager; 
        }

        /// <summary>
        /// Returns true for any input, including null, without contacting a server.
        /// </summary>
        public Task<bool> TestDatabaseConnectionAsync(DatabaseConnectionInfo connectionInfo)
        {
            return Task.FromResult(true);
        }

        public async Task<IEnumerable<string>> GetDatabaseListAsync(DatabaseConnectionInfo connectionInfo)
        {
            return await _msSqlManager.GetDbListAsync(connectionInfo);
        }

        /// <summary>
        /// Ignores the task argument and forwards to the other overload with null connection info.
        /// </summary>
        public Task<IEnumerable<string>> GetDatabaseListAsync(DatabaseBackupTask databaseBackupTask)
        {
            return GetDatabaseListAsync(
                connectionInfo: null
            );
        }

        public async Task<File> CreateDatabaseBackupAsync(DatabaseBackupItem databaseBackupItem, CancellationToken ct = default)
        {
            var backup = await _msSqlManager.BackupDbAsync(
                info: null,
                db: databaseBackupItem,
                ct: ct
            );

            // Gives back only the file record attached to the item the manager returns.
            return backup.BackupFile;
        }
    }
}
