/*
 * Inherits all behavior from EventFactory and exposes it under ISynchronizationEventFactory.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Factory
{
    public class SynchronizationEventFactory : EventFactory, ISynchronizationEventFactory
    {
    }
}
