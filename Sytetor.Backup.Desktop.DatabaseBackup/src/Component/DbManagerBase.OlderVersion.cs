/*
 * Provides the shared backup flow for database engines. The public BackupDbAsync loads the backup
 * item by id and hands it to the engine-specific overload. The Firebird subclass calls
 * CheckBackupFileAsync first, to find or create the backup file record and path. It then runs the
 * engine backup, and afterwards calls UpdateBackupFileAsync to copy file size and write time into
 * the record and save it. Both repositories are injected once and used by these helpers;
 * TryBackupFileDelete is a standalone cleanup helper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using File = System.IO.File;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    /// <summary>
    /// Represents common contract for all database engines.
    /// </summary>
    public abstract class DbManagerBase : ComponentBase<Interoperability.Domains.DatabaseBackup.Context.IDatabaseBackupContext>, Interoperability.Domains.DatabaseBackup.Components.IDbManager
    {
        /// <summary>
        /// Repository for backup items; both helpers persist the item through it after changing its
        /// BackupFile.
        /// </summary>
        private readonly IDataEntityRepository<DatabaseBackupItem, long> _taskDbRepo;
        /// <summary>
        /// Repository for file records, used only to look up an existing record with the same path
        /// before a new one is created.
        /// </summary>
        private readonly IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long> _fileRepository;

        protected DbManagerBase(
            ILifetimeScope lifetimeScope,
            IDataEntityRepository<DatabaseBackupItem, long> taskDbRepo,
            IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long> fileRepository) :
            base(lifetimeScope)
        {
            _taskDbRepo = taskDbRepo;
            _fileRepository = fileRepository;
        }

        /// <summary>
        /// Backups database asynchronously.
        /// </summary>
        /// <param name="info">The database connection info.</param>
        /// <param name="databaseBackupItemId">The databaseBackupTask's databaseBackupItemId.</param>
        /// <returns></returns>
        public async Task<DatabaseBackupItem> BackupDbAsync(DatabaseConnectionInfo info, long databaseBackupItemId, CancellationToken ct = default)
        {
            // The loaded item supplies DbName for logging and is passed whole to the
            // engine-specific overload.
            var taskDb = await _taskDbRepo.GetAsync(databaseBackupItemId);
            Logger.LogDebug("Preparing for database native local backup.. Db: {DbName}", taskDb.DbName);
            var db = await BackupDbAsync(info, taskDb, ct);
            Logger.LogDebug("Database native local backup ended.. Db: {DbName}", taskDb.DbName);
            return db;
        }

        /// <summary>
        /// Backups database file asynchronously.
        /// </summary>
        /// <param name="info">The database connection info.</param>
        /// <param name="db">The databaseBackupItem.</param>
        /// <returns></returns>
        public abstract Task<DatabaseBackupItem> BackupDbAsync(DatabaseConnectionInfo info, DatabaseBackupItem db, CancellationToken ct = default);

        /// <summary>
        /// Updates backup file.
        /// </summary>
        /// <param name="db">The DatabaseBackupItem.</param>
        /// <returns></returns>
        protected async Task<DatabaseBackupItem> UpdateBackupFileAsync(DatabaseBackupItem db)
        {
            var fileInfo = new FileInfo(db.BackupFile.Path);
            // Length is copied from disk for every server type except MsSql; if DatabaseBackupTask
            // is null the comparison is null versus MsSql, so the length is still set.
            if (db.DatabaseBackupTask?.ServerType.AsEnumeration<DatabaseServerType>() != DatabaseServerType.MsSql)
            {
                db.BackupFile.Length = fileInfo.Length;
            }
            db.BackupFile.ModifiedAt = fileInfo.LastWriteTime;
            db.BackupFile.DeletedAt = null;
            db.BackupFile.ParentId = null;
            db.BackupFile.MonitoredFolderId = null;
            db.BackupFile.ManagedType = Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.Redundant;

            // The task id is copied into the foreign-key field before the task object is cleared,
            // so the link survives in DatabaseBackupTaskId even though the navigation is null when
            // saved.
            db.DatabaseBackupTaskId = db.DatabaseBackupTask?.Id ?? db.DatabaseBackupTaskId;
            db.DatabaseBackupTask = null;
            return await _taskDbRepo.UpdateAsync(db);
        }

        /// <summary>
        /// Checks if backup file exists, if not create one.
        /// </summary>
        /// <param name="db">The databaseBackupItem.</param>
        /// <param name="extension">The backup file extension.</param>
        /// <returns></returns>
        protected async Task<DatabaseBackupItem> CheckBackupFileAsync(DatabaseBackupItem db, string extension)
        {
            // A new path and record are built only when the item has no file record or its file is
            // no longer on disk; otherwise the existing path is kept.
            if (db.BackupFile is null || !File.Exists(db.BackupFile.Path))
            {
                // Example: DbName "C:\data\shop.fdb", Id 7, extension "fbak" on Windows becomes
                // "C\data\shop.fdb", then "C_data_shop.fdb", then "C_data_shop_fdb", giving
                // "C_data_shop_fdb_7.fbak".
                var tempFileName = $"{db.DbName.Replace(":", "").Replace(Path.DirectorySeparatorChar, '_').Replace(".", "_")}_{db.Id}.{extension}";
                // Directory precedence: the task's own BackupTempDirectory, then the client
                // policy's SQL backup path, then the global workspace path; the null-forgiving
                // operator means DatabaseBackupTask must be loaded here.
                var directoryPath = db.DatabaseBackupTask!.BackupTempDirectory ?? Context.Configuration.ClientPolicy.SqlBackupDirectoryPath.ToNullIfEmpty()
                                    ?? Context.Configuration.GlobalPolicy.WorkspacePath;

                var filePath = $"{Path.Join(directoryPath, tempFileName)}";

                var fileInfo = new FileInfo(filePath);
                // MsSqlUSNManager skips creating the directory and the placeholder file.
                if (this is not MsSqlUSNManager)
                {
                    if (fileInfo.Directory?.Exists == false)
                    {
                        Directory.CreateDirectory(fileInfo.Directory.FullName);
                    }
                }

                // An existing file record with the same path is reused, so repeated backups of one
                // database share a record instead of adding new ones.
                db.BackupFile = await _fileRepository.FirstOrDefaultAsync(item => item.Path == filePath) ?? Context.ObjectFactory.CreateBackupFileAsync(filePath);
                db.BackupFile.ManagedType = Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.Redundant;
                db.BackupFile.FileVersioningType = this is MsSqlUSNManager ? FileVersioningType.Usn : FileVersioningType.Timestamp;
                db = await _taskDbRepo.UpdateAsync(db);
                if (this is not MsSqlUSNManager)
                {
                    await using (var conn = File.Create(filePath))
                    {
                        conn.Close();
                    }
                }
            }
            // For all managers except MsSqlUSNManager and the mock, any file at the path is
            // removed before returning, so the engine backup starts without a file at that path,
            // including the placeholder created just above.
            if (this is not MsSqlUSNManager and not Temp.MsSqlManagerMock && File.Exists(db.BackupFile.Path))
            {
                File.Delete(db.BackupFile.Path);
            }
            return db;
        }

        /// <summary>
        /// Tries to delete existing backup file.
        /// </summary>
        /// <param name="db">The database backup item.</param>
        /// <returns></returns>
        protected bool TryBackupFileDelete(DatabaseBackupItem db)
        {
            // Returns true when the file was absent or removed; any exception is logged with the
            // file record and reported as false instead of being thrown.
            try
            {
                if (File.Exists(db.BackupFile.Path))
                {
                    File.Delete(db.BackupFile.Path);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Delete failed for existing db backup file: {BackupFile}", db.BackupFile);
                return false;
            }
        }

        public abstract Task<bool> CheckConnectionAsync(string serverAddress, string userName, string password, string dbPath = null);

        public abstract Task<IEnumerable<string>> GetDbListAsync(DatabaseConnectionInfo info);
    }
}
