using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;

/// <summary>
/// Context of the application manager domain, tied to its object, message and event factories.
/// </summary>
public interface IApplicationManagerContext : IContext<IApplicationManagerObjectFactory, IApplicationManagerMessageFactory, IApplicationManagerEventFactory>
{
}
