/*
 * Binds the email backup domain's object, message and event factory interfaces to the shared
 * context base, which is built from an Autofac lifetime scope.
 */
namespace Sytetor.Backup.Desktop.EmailBackup.Context;

using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Factory;
using Autofac;

public class EmailBackupContext : ContextBase<IEmailBackupObjectFactory, IEmailBackupMessageFactory, IEmailBackupEventFactory>, 
    IEmailBackupContext
{
    /// <summary>
    /// Passes the scope straight to the base and adds no setup of its own.
    /// </summary>
    public EmailBackupContext(ILifetimeScope lifetimeScope) : base(lifetimeScope)
    {
    }
}
