/*
 * Extends IDbManager with a synchronous query that returns SQL database information for the whole
 * system.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Components;
using USNBackup;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public interface IMsSqlUsnManager : IDbManager
{
    public IEnumerable<SQLInformation> GetAllDatabasesInSystem();
}
