/*
 * Simulates SQL Server operations on top of MsSqlManager. A backup waits ten seconds, copies a
 * fixed local sample file to the backup path if nothing exists there, records the file's size, and
 * persists the item through the base class. Connection checks always succeed, and database listing
 * yields one generated name.
 */
using System.IO;
using System.Threading;
using Autofac;
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Temp
{
    public class MsSqlManagerMock : MsSqlManager
    {
        public MsSqlManagerMock(ILifetimeScope lifetimeScope, IDataEntityRepository<DatabaseBackupItem, long> taskDbRepo,
            IDataEntityRepository<File, long> fileRepository, ISynchronizationHelper synchronizationHelper) : base(
            lifetimeScope, taskDbRepo, fileRepository, synchronizationHelper)
        {
        }

        public override async Task<DatabaseBackupItem> BackupDbAsync(DatabaseConnectionInfo info, DatabaseBackupItem db,
            CancellationToken ct = default)
        {
            var sampleFilePath = @"C:\Users\sampleuser\Downloads\MyDell-Application-Full-Installer_NKGPD_WIN_3.2.308.1_A00.EXE";
            // The item returned here supplies the BackupFile.Path that the copy and size lookup
            // below use.
            db = await CheckBackupFileAsync(db, "bak");

            // Honours the token: cancelling during the wait throws before any file is copied or
            // persisted.
            await Task.Delay(TimeSpan.FromSeconds(10), ct);

            // An existing file at the path is kept as is, and its size is still recorded.
            if (!System.IO.File.Exists(db.BackupFile.Path))
            {
                System.IO.File.Copy(sampleFilePath, db.BackupFile.Path, true);
            }

            var fileInfo = new FileInfo(db.BackupFile.Path);
            // The size is read from disk so the persisted length matches whatever file now sits at
            // the path.
            db.BackupFile.Length = fileInfo.Length;

            return await UpdateBackupFileAsync(db);
        }

        public override Task<ConnectionTestResult> CheckConnectionAsync(DatabaseConnectionInfo info)
        {
            return Task.FromResult(ConnectionTestResult.Ok());
        }

        public override Task<IEnumerable<string>> GetDbListAsync(DatabaseConnectionInfo info)
        {
            // Range(1, 1) yields the single name "Database1". Select is lazy, so each enumeration
            // reruns the 50 ms delay and blocks on Result.
            var results = Enumerable.Range(1, 1)
                .Select(async index =>
                {
                    // Simulate some async work
                    await Task.Delay(50);
                    return $"Database{index}";
                })
                .Select(item => item.Result);

            return Task.FromResult(results);
        }
    }
}
