/*
 * Serves the integration message factory interface entirely through inherited
 * ServiceMessageFactory members, declaring none itself.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Factory;

namespace Sytetor.Backup.Desktop.Integration.Factory;

public class IntegrationMessageFactory : ServiceMessageFactory, IIntegrationMessageFactory
{
}
