/*
 * Stands in for a real database connector: both connection tests succeed without contacting a
 * server, while database listing and backup creation are delegated to the injected MsSqlManager.
 * Listing for a backup task ignores the task and lists with null connection info, and backups are
 * created with null connection info, returning only the resulting backup file.
 */
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using System.Diagnostics.CodeAnalysis;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Temp
{
    public class DatabaseConnectorMock : IDatabaseConnector
    {
        private readonly MsSqlManager _msSqlManager;

        public DatabaseConnectorMock(MsSqlManager msSqlManager)
        {
            _msSqlManager = msSqlManager;
        }

        public Task<ConnectionTestResult> TestDatabaseConnectionAsync(DatabaseConnectionInfo connectionInfo)
        {
            // Reports success without using the connection info.
            return Task.FromResult(ConnectionTestResult.Ok());
        }

        public Task<ConnectionTestResult> TestDatabaseConnectionAsync(
            [DisallowNull] DatabaseBackupTask databaseBackupTask)
        {
            return Task.FromResult(ConnectionTestResult.Ok());
        }

        public async Task<IEnumerable<string>> GetDatabaseListAsync(
            [AllowNull] DatabaseConnectionInfo connectionInfo)
        {
            return await _msSqlManager.GetDbListAsync(connectionInfo);
        }

        public Task<IEnumerable<string>> GetDatabaseListAsync([DisallowNull] DatabaseBackupTask databaseBackupTask)
        {
            // The cast picks the DatabaseConnectionInfo overload; a bare null would match both
            // overloads.
            return GetDatabaseListAsync((DatabaseConnectionInfo)null);
        }


        public async Task<File> CreateDatabaseBackupAsync(DatabaseBackupItem databaseBackupItem,
            CancellationToken ct = default)
        {
            // BackupDbAsync returns the updated item, from which only its BackupFile is handed
            // back.
            var file = await _msSqlManager.BackupDbAsync(null, databaseBackupItem, ct);
            return file.BackupFile;
        }

        public Task<bool?> DetectEncryptionAsync(DatabaseBackupItem databaseBackupItem, CancellationToken ct = default)
        {
            // Returns null instead of true or false, leaving encryption status undetermined.
            return Task.FromResult<bool?>(null);
        }
    }
}
