using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Context;

/// <summary>
/// Context of the integration domain, tied to its object, message and event factories.
/// </summary>
public interface IIntegrationContext : IContext<IIntegrationObjectFactory, IIntegrationMessageFactory, IIntegrationEventFactory>
{
}
