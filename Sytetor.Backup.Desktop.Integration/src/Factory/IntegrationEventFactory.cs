/*
 * Exposes the shared EventFactory behavior under the integration event factory interface, adding
 * nothing.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Factory;

namespace Sytetor.Backup.Desktop.Integration.Factory;

public class IntegrationEventFactory : EventFactory, IIntegrationEventFactory
{
}
