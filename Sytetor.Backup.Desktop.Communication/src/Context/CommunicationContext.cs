/*
 * Binds the communication domain's object, message and event factory interfaces to the shared
 * context base, passing the Autofac lifetime scope from its constructor straight through to that
 * base.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Factory;

namespace Sytetor.Backup.Desktop.Communication.Context;

public class
    CommunicationContext : ContextBase<ICommunicationObjectFactory, ICommunicationMessageFactory,
        ICommunicationEventFactory>, ICommunicationContext
{
    public CommunicationContext(ILifetimeScope lifetimeScope) :
        base(lifetimeScope)
    {
    }
}
