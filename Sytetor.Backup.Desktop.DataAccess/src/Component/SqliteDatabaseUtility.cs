/*
 * Pre-sizes the SQLite file CloudBackup.App.db in the workspace Data folder to at least a
 * requested byte length. It does this by running raw SQL through the injected Configuration
 * repository, whose database must be that same file.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.DataAccess.Component;

public interface ISqliteDatabaseUtility : IComponent<IDataAccessContext>,
    IDisposable, IAsyncDisposable
{
    Task<bool> SetAllocatedDatabaseFileLengthAsync(long newLengthInBytes);
}

public class SqliteDatabaseUtility : ComponentBase<IDataAccessContext>,
    ISqliteDatabaseUtility
{
    private readonly IDataEntityRepository<Configuration, long> _configurationRepository;

    public SqliteDatabaseUtility(ILifetimeScope lifetimeScope,
        IDataEntityRepository<Configuration, long> configurationRepository) : base(lifetimeScope)
    {
        _configurationRepository = configurationRepository;
    }

    // Grows the database file by inserting a zero-filled blob into a temporary table,
    // then drops the table again.
    public async Task<bool> SetAllocatedDatabaseFileLengthAsync(long newLengthInBytes)
    {
        var physicalDatabaseFilePath = Path.Join(IRuntimeInfo.WorkspacePathS, "Data", "CloudBackup.App.db");
        // FileInfo.Length throws if the file does not yet exist.
        var currentFileLength = new FileInfo(physicalDatabaseFilePath).Length;

        // This never shrinks the file: one already at or above the target returns true without
        // running any SQL.
        if (currentFileLength >= newLengthInBytes)
        {
            return true;
        }

        string sqlQueryForCreateLargeTempTable = "CREATE TABLE IF NOT EXISTS TEMP_LARGE_TABLE (COLUMN);";
        // The blob covers only the shortfall: a 10,000,000-byte file with a 50,000,000 target
        // inserts 40,000,000 zero bytes, and page overhead can leave the file slightly larger.
        string sqlCommand = $"INSERT INTO TEMP_LARGE_TABLE VALUES (ZEROBLOB({newLengthInBytes-currentFileLength}));";
        string sqlQueryForDropLargeTempTable = "DROP TABLE TEMP_LARGE_TABLE;";

        await _configurationRepository.ExecuteSqlCommandAsync(sqlQueryForCreateLargeTempTable);
        await _configurationRepository.ExecuteSqlCommandAsync(sqlCommand);
        // Dropping the table frees its pages, which under SQLite's default auto_vacuum setting
        // stay in the file for reuse, so the new length persists.
        await _configurationRepository.ExecuteSqlCommandAsync(sqlQueryForDropLargeTempTable);

        return true;
    }
}
