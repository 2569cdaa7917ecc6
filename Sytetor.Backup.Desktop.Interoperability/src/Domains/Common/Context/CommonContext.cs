/*
 * Binds the shared context base to the common object, message and event factory interfaces and
 * adds no behaviour of its own; the constructor only passes the lifetime scope to that base.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;

public class CommonContext : ContextBase<ICommonObjectFactory, ICommonMessageFactory, ICommonEventFactory>, ICommonContext
{
    public CommonContext(ILifetimeScope lifetimeScope) : base(lifetimeScope)
    {
    }
}
