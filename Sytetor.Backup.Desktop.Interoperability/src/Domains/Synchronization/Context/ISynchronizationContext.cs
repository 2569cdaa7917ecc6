using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;

/// <summary>
/// Context of the synchronization domain, tied to its object, message and event factories.
/// </summary>
public interface ISynchronizationContext : IContext<ISynchronizationObjectFactory, ISynchronizationMessageFactory, ISynchronizationEventFactory>
{
}
