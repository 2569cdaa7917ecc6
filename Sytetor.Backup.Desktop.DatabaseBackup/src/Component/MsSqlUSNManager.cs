/*
 * Registers a USN-versioned backup file for a SQL Server database found on the local machine;
 * BackupDbAsync writes no data itself. It only works out a file path, reuses or creates the File
 * record for it, marks it as USN-versioned and saves the item. Both the database list and the
 * connection test come from StaticFunctions.GetSQLsInSystem. That call returns one entry per
 * instance and database. System databases are filtered out of that list before it is turned into
 * names.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using USNBackup;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Components;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public class MsSqlUSNManager(ILifetimeScope lifetimeScope, IDataEntityRepository<DatabaseBackupItem, long> taskDbRepo,
        IDataEntityRepository<global::Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File, long> fileRepository)
    : DbManagerBase(lifetimeScope, taskDbRepo, fileRepository), IMsSqlUsnManager
{
    private readonly IDataEntityRepository<global::Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File, long> _fileRepository = fileRepository;
    private readonly IDataEntityRepository<DatabaseBackupItem, long> _taskDbRepo = taskDbRepo;

    /// <summary>
    /// Matched with the array's default Contains, which is exact and case-sensitive, so a database
    /// named "Master" would still be listed.
    /// </summary>
    private static readonly string[] ExcludedDatabaseNames = { "master", "model", "msdb" };

    public override async Task<DatabaseBackupItem> BackupDbAsync(DatabaseConnectionInfo info, DatabaseBackupItem db, CancellationToken ct = default)
    {
        // The returned item replaces db, so every later step works on what CheckBackupFileAsync
        // hands back.
        db = await CheckBackupFileAsync(db, Utility.BinaryExtension.TrimStart('.'));
        // Each directory candidate passes through ToNullIfEmpty so the ?? chain moves on: first
        // the task's temp directory, then the client policy's SQL backup directory, then the
        // global workspace. In the name, ':' is dropped and the directory separator and '.' become
        // '_'. On Windows, DbName "SRV\SQL01:Sales.db" with Id 42 gives "SRV_SQL01Sales_db_42"
        // plus the binary extension.
        var filePath = $"{Path.Join(
            db.DatabaseBackupTask.BackupTempDirectory
                .ToNullIfEmpty() ??
            Context.Configuration.ClientPolicy.SqlBackupDirectoryPath
                .ToNullIfEmpty() ??
            Context.Configuration.GlobalPolicy.WorkspacePath, db.DbName.Replace(":", "")
                .Replace(Path.DirectorySeparatorChar, '_')
                .Replace(".", "_"))}_{db.Id}.{Utility.BinaryExtension.TrimStart('.')}";

        // Looking the record up by its exact path lets repeated backups of the same item reuse one
        // File record; a new one is created only when none matches.
        db.BackupFile = await _fileRepository.FirstOrDefaultAsync(item => item.Path == filePath) ??
                        Context.ObjectFactory.CreateBackupFileAsync(filePath);
        db.BackupFile.FileVersioningType = FileVersioningType.Usn;
        return await _taskDbRepo.UpdateAsync(db);
    }

    public override Task<ConnectionTestResult> CheckConnectionAsync(DatabaseConnectionInfo info)
    {
        try
        {
            var sqlInformations = StaticFunctions.GetSQLsInSystem();
            // A null or empty discovery result counts as a failed test, even though no exception
            // occurred.
            if (sqlInformations == null || !sqlInformations.Any())
            {
                return Task.FromResult(ConnectionTestResult.Fail(
                    ConnectionErrorCategory.InvalidDatabaseName,
                    "No local SQL Server instances were discovered for USN-based backup."));
            }

            return Task.FromResult(ConnectionTestResult.Ok());
        }
        catch (Exception ex)
        {
            // Discovery exceptions are turned into an Unknown failure result instead of being
            // thrown to the caller.
            Logger.LogError(ex, "Sql Usn connection test error");
            return Task.FromResult(ConnectionTestResult.Fail(
                ConnectionErrorCategory.Unknown,
                ex.Message,
                ex));
        }
    }

    public override Task<IEnumerable<string>> GetDbListAsync(DatabaseConnectionInfo info)
    {
        // Each entry is the instance name, then Utility.ServerDatabaseSeparator, then the database
        // name. This is the combined form a user picks from.
        return Task.FromResult<IEnumerable<string>>(
            GetAllDatabasesInSystem()
                .Select(item => item.InstanceName + Utility.ServerDatabaseSeparator + item.DatabaseName)
                .ToList());
    }

    public IEnumerable<SQLInformation> GetAllDatabasesInSystem()
    {
        return StaticFunctions.GetSQLsInSystem()
            .Where(item => !ExcludedDatabaseNames.Contains(item.DatabaseName))
            .ToList();
    }

    private void DeleteFile(global::Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File file)
    {
        if (System.IO.File.Exists(file.Path))
        {
            System.IO.File.Delete(file.Path);
        }
    }

    private void CheckDbExist(string serverAddress, string dbName)
    {
        // Both the instance and the database names are trimmed and compared ignoring case; if no
        // discovered entry matches both, a component exception is thrown.
        if (!StaticFunctions.GetSQLsInSystem().Exists(op => op.InstanceName.Trim().Equals(serverAddress.Trim(), StringComparison.OrdinalIgnoreCase) &&
                                                            op.DatabaseName.Trim().Equals(dbName.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            throw Context.MessageFactory.CreateComponentException(this, $"Name of db : {dbName} is not found in server :{serverAddress} ");
        }
    }
}
