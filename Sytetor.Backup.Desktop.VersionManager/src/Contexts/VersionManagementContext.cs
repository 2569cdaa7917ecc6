/*
 * Ties the version-management object, message and event factory interfaces to the shared context
 * base and exposes them as IVersionManagementContext. The base constructor receives the Autofac
 * lifetime scope unchanged, and no behaviour is added here.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Factory;

namespace Sytetor.Backup.Desktop.VersionManager.Contexts;

public class VersionManagementContext : ContextBase<IVersionManagementObjectFactory, IVersionManagementMessageFactory, IVersionManagementEventFactory>, IVersionManagementContext
{
    public VersionManagementContext(ILifetimeScope lifetimeScope) : base(lifetimeScope)
    {
    }
}
