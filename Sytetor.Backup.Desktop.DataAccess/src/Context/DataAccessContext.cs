/*
 * Data-access context that only binds ContextBase to the data-access object, message and event
 * factory interfaces, and declares no members of its own.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.DataAccess.Context;
public class DataAccessContext : ContextBase<IDataAccessObjectFactory,
    IDataAccessMessageFactory,
    IDataAccessEventFactory>, IDataAccessContext
{
    /// <summary>
    /// Passes the Autofac scope to the base unchanged.
    /// </summary>
    public DataAccessContext(ILifetimeScope lifetimeScope) : base(lifetimeScope)
    {
    }
}
