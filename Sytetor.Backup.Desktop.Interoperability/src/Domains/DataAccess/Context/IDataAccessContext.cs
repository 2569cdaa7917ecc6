using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Context;

/// <summary>
/// Context of the data access domain, tied to its object, message and event factories.
/// </summary>
public interface IDataAccessContext : IContext<IDataAccessObjectFactory, IDataAccessMessageFactory, IDataAccessEventFactory>
{
}
