using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Factories;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Share.Contexts;

/// <summary>
/// Context of the share domain, tied to its object, message and event factories.
/// </summary>
public interface IShareContext : IContext<IShareObjectFactory, IShareMessageFactory, IShareEventFactory>
{
}
