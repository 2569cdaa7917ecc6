using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;

/// <summary>
/// Context of the synchronization services (upload and download) domain, tied to its object, message and event factories.
/// </summary>
public interface ISynchronizationServiceContext : IContext<ISynchronizationObjectFactory, ISynchronizationServiceMessageFactory, ISynchronizationEventFactory>
{
}
