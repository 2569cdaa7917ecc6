/*
 * Exposes the base ServiceMessageFactory under the synchronization service message factory
 * interface, adding nothing.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Factory;

namespace Sytetor.Backup.Desktop.Synchronization.Factories;

public class SynchronizationServiceMessageFactory : ServiceMessageFactory, ISynchronizationServiceMessageFactory
{
}
