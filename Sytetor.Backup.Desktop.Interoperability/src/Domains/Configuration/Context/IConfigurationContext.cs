using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Context;

/// <summary>
/// Context of the Configuration domain, tied to its object, message and event factories.
/// </summary>
public interface IConfigurationContext : IContext<IConfigurationObjectFactory, IConfigurationMessageFactory, IConfigurationEventFactory>
{
}
