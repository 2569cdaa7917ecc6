/*
 * Inherits all behavior from ServiceMessageFactory and exposes it under
 * ISynchronizationMessageFactory.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Factory
{
    public class SynchronizationMessageFactory : ServiceMessageFactory, ISynchronizationMessageFactory
    {
    }
}
