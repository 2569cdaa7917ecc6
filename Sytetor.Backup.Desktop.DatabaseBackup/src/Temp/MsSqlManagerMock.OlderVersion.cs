/*
 * Overrides MsSqlManager's backup, connection check and listing with simulated results. A backup
 * first passes through the base CheckBackupFileAsync with the "bak" extension. It then waits ten
 * seconds and copies a fixed local sample file to the backup path only when nothing exists there.
 * Finally it records the file size and saves through UpdateBackupFileAsync.
 */
using Autofac;
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using System.Security.Principal;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Temp
{
    public class MsSqlManagerMock : MsSqlManager
    {
        public MsSqlManagerMock(ILifetimeScope lifetimeScope, IDataEntityRepository<DatabaseBackupItem, long> taskDbRepo, IDataEntityRepository<File, long> fileRepository, ISynchronizationHelper synchronizationHelper) : base(lifetimeScope, taskDbRepo, fileRepository, synchronizationHelper)
        {
        }

        public override async Task<DatabaseBackupItem> BackupDbAsync(DatabaseConnectionInfo info, DatabaseBackupItem db, CancellationToken ct = default(CancellationToken))
        {
            var sampleFilePath = @"C:\Users\sampleuser\Downloads\MyDell-Application-Full-Installer_NKGPD_WIN_3.2.308.1_A00.EXE";

            // Runs first because the copy and size steps read BackupFile.Path from the item it
            // returns.
            db = await CheckBackupFileAsync(db, "bak");

			// Cancelling ct here throws and skips the copy and update.
			await Task.Delay(TimeSpan.FromSeconds(10), ct);
            if(!System.IO.File.Exists(db.BackupFile.Path))            
                System.IO.File.Copy(sampleFilePath, db.BackupFile.Path, true);

            var file = new System.IO.FileInfo(db.BackupFile.Path);
            db.BackupFile.Length = file.Length;
            return await UpdateBackupFileAsync(db);
        }

        public override Task<bool> CheckConnectionAsync(string serverAddress, string userName, string password, string dbPath = null)
        {
            return Task.FromResult(true);
        }

        public override Task<IEnumerable<string>> GetDbListAsync(DatabaseConnectionInfo info)
        {
            // Range(1, 1) yields the single name "Database1". The projection is deferred, so each
            // enumeration reruns the 50 ms delay and blocks on Result.
            return Task.FromResult(Enumerable.Range(start: 1, count: 1).Select(async index => { 
                await Task.Delay(50);
                return $"Database{index}";
            }).Select(item=> item.Result)); 
        }
    }
}
