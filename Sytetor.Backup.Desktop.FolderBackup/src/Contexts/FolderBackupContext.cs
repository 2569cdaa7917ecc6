/*
 * Closes ContextBase over the folder-backup object, message and event factory interfaces and
 * implements IFolderBackupContext. The constructor only forwards the Autofac lifetime scope to the
 * base. The class adds no members of its own, so all of its behaviour comes from ContextBase.
 */
using Autofac;
using Sytetor.Backup.Desktop.FolderBackup.Factories;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;

namespace Sytetor.Backup.Desktop.FolderBackup.Contexts
{
    using Factory = Interoperability.Domains.FolderBackup.Factory;

    public class FolderBackupContext
        : ContextBase<
            Factory.IFolderBackupObjectFactory,
            Factory.IFolderBackupMessageFactory,
            Factory.IFolderBackupEventFactory>,
          IFolderBackupContext
    {
        public FolderBackupContext(ILifetimeScope lifetimeScope)
            : base(lifetimeScope)
        {
        }
    }
}
