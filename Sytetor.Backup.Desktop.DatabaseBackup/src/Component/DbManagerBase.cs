/*
 * Produces a local native database backup file and records it as a managed file entity. A caller
 * passes an item id to BackupDbAsync, which loads the item and hands it to a server-specific
 * override. An override such as FirebirdManager's calls CheckBackupFileAsync first to assign and
 * prepare the target path, runs its native backup, then calls UpdateBackupFileAsync to copy size
 * and timestamps from disk and persist the item. MsSqlUSNManager and MsSqlManagerMock skip some of
 * these disk steps. Encryption detection defaults to unknown, and subclasses can chain several
 * probes through RunEncryptionProbeCascadeAsync.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.DatabaseBackup.Temp;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Components;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public abstract class DbManagerBase : ComponentBase<IDatabaseBackupContext>, IDbManager
{
    /// <summary>
    /// Stores backup items: loading by id and every change these methods persist to an item go
    /// through it.
    /// </summary>
    private readonly IDataEntityRepository<DatabaseBackupItem, long> _taskDbRepo;
    private readonly IDataEntityRepository<File, long> _fileRepository;
    protected DbManagerBase(ILifetimeScope lifetimeScope,
        IDataEntityRepository<DatabaseBackupItem, long> taskDbRepo, IDataEntityRepository<File, long> fileRepository)
        : base(lifetimeScope)
    {
        _taskDbRepo = taskDbRepo;
        _fileRepository = fileRepository;
    }

    /// <summary>
    /// Backup database to local drive
    /// </summary>
    public async Task<DatabaseBackupItem> BackupDbAsync(DatabaseConnectionInfo info, long databaseBackupItemId,
        CancellationToken ct = default)
    {
        // The loaded item supplies DbName for logging and is passed whole to the abstract
        // overload, which does the server-specific work.
        var db = await _taskDbRepo.GetAsync(databaseBackupItemId);
        Logger.LogDebug("Preparing for database native local backup.. Db: {DbName}", db.DbName);
        var result = await BackupDbAsync(info, db, ct);
        Logger.LogDebug("Database native local backup ended.. Db: {DbName}", db.DbName);
        return result;
    }
    public abstract Task<DatabaseBackupItem> BackupDbAsync(DatabaseConnectionInfo info, DatabaseBackupItem db,
        CancellationToken ct = default);

    public abstract Task<ConnectionTestResult> CheckConnectionAsync(DatabaseConnectionInfo info);

    public abstract Task<IEnumerable<string>> GetDbListAsync(DatabaseConnectionInfo info);

    /// <summary>
    /// Auto-detect whether this specific database is encrypted.
    /// Returns true (encrypted), false (plaintext), or null (couldn't tell).
    /// </summary>
    public virtual Task<bool?> DetectEncryptionAsync(DatabaseConnectionInfo info, DatabaseBackupItem db,
        CancellationToken ct = default)
        => Task.FromResult((bool?)null);

    /// <summary>
    /// Returns the first non-null result from a sequence of probe attempts.
    /// Each probe runs in priority order; exceptions are logged and the cascade continues.
    /// </summary>
    protected async Task<bool?> RunEncryptionProbeCascadeAsync(
        params Func<Task<bool?>>[] probes)
    {
        // Probes run strictly in array order and stop at the first non-null answer; with no
        // probes, or when all return null or throw, the result is null.
        foreach (var probe in probes)
        {
            try
            {
                var result = await probe();
                if (result != null)
                    return result;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The exception filter leaves out cancellation, so it propagates and ends the
                // cascade instead of moving on to the next probe.
                Logger.LogWarning(ex, "Encryption probe step failed; trying next fallback.");
            }
        }

        return null;
    }

    protected async Task<DatabaseBackupItem> UpdateBackupFileAsync(DatabaseBackupItem db)
    {
        var fileInfo = new FileInfo(db.BackupFile.Path);
        // Length is refreshed from disk for every server type except MsSqlServer; when the item
        // has no loaded task the comparison is against null, so the length is still taken, and
        // reading Length of a missing file throws.
        if (db.DatabaseBackupTask?.ServerType.AsEnumeration<DatabaseServerType>() != DatabaseServerType.MsSqlServer)
            db.BackupFile.Length = fileInfo.Length;
        db.BackupFile.ModifiedAt = fileInfo.LastWriteTime;
        // Clears the deletion mark and the parent and monitored-folder links, so the entity stands
        // on its own as a database backup entry.
        db.BackupFile.DeletedAt = default;
        db.BackupFile.ParentId = default;
        db.BackupFile.MonitoredFolderId = default;
        db.BackupFile.ManagedType = ManagedFileSystemEntryType.DatabaseBackup;
        // The task id is copied into the foreign key before the navigation object is cleared, so
        // the saved item keeps its link to the task by id only.
        db.DatabaseBackupTaskId = db.DatabaseBackupTask?.Id ?? db.DatabaseBackupTaskId;
        db.DatabaseBackupTask = null;
        return await _taskDbRepo.UpdateAsync(db);
    }

    protected async Task<DatabaseBackupItem> CheckBackupFileAsync(DatabaseBackupItem db, string extension)
    {
        // A new path is assigned only when the item has no file entity or its file is gone from
        // disk; otherwise the existing entity and path are kept.
        if (db.BackupFile == null || !System.IO.File.Exists(db.BackupFile.Path))
        {
            // The directory is the task's temp directory, then the client policy backup directory,
            // then the global workspace, taking the first that ToNullIfEmpty leaves non-null.
            // Example: DbName C:\data\shop.fdb on Windows, Id 7 and extension fbak give
            // C_data_shop_fdb_7.fbak.
            var filePath =
                $"{Path.Join(db.DatabaseBackupTask.BackupTempDirectory.ToNullIfEmpty() ?? Context.Configuration.ClientPolicy.SqlBackupDirectoryPath.ToNullIfEmpty() ?? Context.Configuration.GlobalPolicy.WorkspacePath, db.DbName.Replace(":", "").Replace(Path.DirectorySeparatorChar, '_').Replace(".", "_"))}_{db.Id}.{extension}";
            var fileInfo = new FileInfo(filePath);
            if (this is not MsSqlUSNManager)
                if (fileInfo.Directory?.Exists == false)
                    Directory.CreateDirectory(fileInfo.Directory.FullName);
            // An existing file entity with the same path is reused, so repeated runs for one item
            // point at the same record.
            db.BackupFile = await _fileRepository.FirstOrDefaultAsync(item => item.Path == filePath) ??
                            Context.ObjectFactory.CreateBackupFileAsync(filePath);
            db.BackupFile.ManagedType = ManagedFileSystemEntryType.DatabaseBackup;
            // Only the USN manager gets Usn versioning; every other manager gets Normal.
            db.BackupFile.FileVersioningType = this is MsSqlUSNManager
                ? FileVersioningType.Usn
                : FileVersioningType.Normal;
            db = await _taskDbRepo.UpdateAsync(db);
            // Non-USN managers create an empty file at the new path; File.Create throws if the
            // location cannot be written.
            if (this is not MsSqlUSNManager)
                await using (var stream = System.IO.File.Create(filePath))
                {
                    stream.Close();
                }
        }

        // Except for the USN and mock managers, any file at the path is deleted before returning,
        // so the native backup starts with no target file present.
        if (this is not MsSqlUSNManager && this is not MsSqlManagerMock)
            if (System.IO.File.Exists(db.BackupFile.Path))
                System.IO.File.Delete(db.BackupFile.Path);
        return db;
    }

    /// <summary>
    /// Returns true when the file was deleted or did not exist; any exception, including one from a
    /// missing BackupFile entity, is logged and yields false.
    /// </summary>
    protected bool TryBackupFileDelete(DatabaseBackupItem db)
    {
        try
        {
            if (System.IO.File.Exists(db.BackupFile.Path))
                System.IO.File.Delete(db.BackupFile.Path);
            return true;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Delete failed for existing db backup file: {BackupFile}", db.BackupFile);
            return false;
        }
    }
}
