/*
 * Where an activity comes from: the cloud, a local user or a local service.
 */
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Audit
{

    public enum ActivityOrigin
    {
        Cloud,
        LocalUser,
        LocalService
    }
}
