/*
 * Functional areas an activity belongs to, numbered from 0 (Core) by default.
 */
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Audit
{

    public enum ActivityDomain
    {
        Core,
        Filesystem,
        DatabaseBackup,
        FolderBackup,
        Synchronization,
    }

}
