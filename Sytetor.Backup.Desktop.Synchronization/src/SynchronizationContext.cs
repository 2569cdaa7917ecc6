/*
 * Binds the shared context base to the synchronization object, message and event factory types,
 * implementing ISynchronizationContext, the context type ModuleDataManager is bound to. The
 * constructor only forwards the lifetime scope.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility; namespace Sytetor.Backup.Desktop.Synchronization.Contexts;

public class SynchronizationContext : ContextBase<ISynchronizationObjectFactory, ISynchronizationMessageFactory, ISynchronizationEventFactory>, ISynchronizationContext
{
    public SynchronizationContext(ILifetimeScope lifetimeScope) : base(lifetimeScope)
    {
    }
}
