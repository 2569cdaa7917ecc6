/*
 * Gives the database backup domain its context by binding the base context to the domain's object,
 * message and event factory interfaces, and passes the Autofac lifetime scope on to the base.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;
using Autofac;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Context;

public class DatabaseBackupContext : ContextBase<IDatabaseBackupObjectFactory, IDatabaseBackupMessageFactory, IDatabaseBackupEventFactory>,IDatabaseBackupContext
{
    public DatabaseBackupContext(ILifetimeScope lifetimeScope) : base(lifetimeScope)
    {
    }
}
