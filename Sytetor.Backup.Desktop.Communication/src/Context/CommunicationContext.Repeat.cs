/*
 * Supplies the communication module's context, which binds its object, message and event factory
 * types to the shared context base and resolves from the given lifetime scope.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Factory;

namespace Sytetor.Backup.Desktop.Communication.Context;

public class CommunicationContext : ContextBase<ICommunicationObjectFactory, ICommunicationMessageFactory, ICommunicationEventFactory>, ICommunicationContext
{
    public CommunicationContext(ILifetimeScope lifetimeScope) : base(lifetimeScope)
    {
    }
}
