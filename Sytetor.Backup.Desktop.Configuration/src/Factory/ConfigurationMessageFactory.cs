/*
 * Offers the service message factory's behaviour under the configuration message factory
 * interface, adding nothing of its own.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Factory;

namespace Sytetor.Backup.Desktop.Configuration.Factory
{
    public class ConfigurationMessageFactory : ServiceMessageFactory, IConfigurationMessageFactory
    {
    }
}
