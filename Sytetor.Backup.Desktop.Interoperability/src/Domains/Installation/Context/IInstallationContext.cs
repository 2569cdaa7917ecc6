using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Context;

/// <summary>
/// Context of the installation domain, tied to its object, message and event factories.
/// </summary>
public interface IInstallationContext : IContext<IInstallationObjectFactory, IInstallationMessageFactory, IInstallationEventFactory>
{
}
