/*
 * Context of the share module, binding the share object, message and event factories to
 * ContextBase; it adds nothing and only passes the lifetime scope on.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Factories;

namespace Sytetor.Backup.Desktop.Share.Contexts
{
    public class ShareContext : ContextBase<IShareObjectFactory, IShareMessageFactory, IShareEventFactory>, IShareContext
    {
        public ShareContext(ILifetimeScope lifetimeScope) : base(lifetimeScope)
        {
        }
    }
}
