/*
 * Provides the application manager's context, binding the base context to the application manager
 * object, message and event factory interfaces.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Factory;

namespace Sytetor.Backup.Desktop.ApplicationManager.Context;

public class ApplicationManagerContext : ContextBase<IApplicationManagerObjectFactory,
        IApplicationManagerMessageFactory, IApplicationManagerEventFactory>,
    IApplicationManagerContext
{
    /// <summary>
    /// Passes the lifetime scope on to the base context; the class adds no state of its own.
    /// </summary>
    public ApplicationManagerContext(ILifetimeScope lifetimeScope) : base(lifetimeScope)
    {
    }
}
