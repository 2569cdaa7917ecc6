/*
 * Joins the configuration object, message and event factory interfaces to the shared context base,
 * passing the Autofac lifetime scope to it, and adds no members of its own.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Factory;

namespace Sytetor.Backup.Desktop.Configuration.Context
{
    public class ConfigurationContext : ContextBase<IConfigurationObjectFactory, IConfigurationMessageFactory, IConfigurationEventFactory>, IConfigurationContext
    {
        public ConfigurationContext(ILifetimeScope lifetimeScope) : base(lifetimeScope)
        {
        }
    }
}
