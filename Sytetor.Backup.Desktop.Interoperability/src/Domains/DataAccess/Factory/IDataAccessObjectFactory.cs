/*
 * Object factory that also exposes two script texts: one creating the Quartz database, one
 * verifying local database indexes.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Factory
{
    public interface IDataAccessObjectFactory
        : IObjectFactory
    {
        string QuartzDatabaseCreateScript { get; }
        string LocalDatabaseIndexVerifyScript { get; }
    }
}
