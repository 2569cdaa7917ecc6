using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;

/// <summary>
/// Context of the Common domain, tied to its object, message and event factories.
/// </summary>
public interface ICommonContext : IContext<ICommonObjectFactory, ICommonMessageFactory, ICommonEventFactory>
{
}
