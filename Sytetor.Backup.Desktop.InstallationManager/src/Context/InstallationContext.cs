/*
 * Ties the installation domain's object, message and event factory interfaces to the generic
 * context base and implements IInstallationContext; all of its setup comes from the Autofac
 * lifetime scope passed to the base.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;

namespace Sytetor.Backup.Desktop.InstallationManager.Context
{
    public class InstallationContext : ContextBase<
        IInstallationObjectFactory,
        IInstallationMessageFactory,
        IInstallationEventFactory>,
        IInstallationContext
    {
        public InstallationContext(ILifetimeScope lifetimeScope) : base(lifetimeScope)
        {

        }
    }
}
