/*
 * Binds the shared context base to the synchronization object, service message and event factory
 * types, and only forwards the lifetime scope to the base constructor. Unlike
 * SynchronizationContext, it takes the service message factory type.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;

namespace Sytetor.Backup.Desktop.Synchronization.Contexts;

public class SynchronizationServiceContext : ContextBase<ISynchronizationObjectFactory, ISynchronizationServiceMessageFactory, ISynchronizationEventFactory>,
    ISynchronizationServiceContext
{
    public SynchronizationServiceContext(ILifetimeScope lifetimeScope) : base(lifetimeScope)
    {
    }
}
