/*
 * Creates a database manager chosen by a lookup value for the database type.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Components;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory
{
    public interface IDbManagerFactory
    {
        IDbManager CreateDbManager(Lookup dbType);
    }
}
