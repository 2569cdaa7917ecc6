/*
 * Closes the shared context base over the integration object, message and event factory interfaces
 * to serve as the integration context; all behaviour beyond construction comes from the base.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Factory;

namespace Sytetor.Backup.Desktop.Integration.Context
{

    public class IntegrationContext : ContextBase<IIntegrationObjectFactory, IIntegrationMessageFactory, IIntegrationEventFactory>, IIntegrationContext
    {

        /// <summary>
        /// Passes the Autofac lifetime scope to the base unchanged; this class keeps no state of
        /// its own.
        /// </summary>
        public IntegrationContext(ILifetimeScope lifetimeScope) : base(lifetimeScope)
        {

        }

    }

}
