/*
 * Serves the integration object factory interface purely through inherited ObjectFactory members.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Factory;

namespace Sytetor.Backup.Desktop.Integration.Factory;

public class IntegrationObjectFactory : ObjectFactory, IIntegrationObjectFactory
{
}
