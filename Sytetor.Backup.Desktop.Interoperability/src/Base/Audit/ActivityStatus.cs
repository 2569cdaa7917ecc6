/*
 * Lifecycle states of an activity, from Pending (0) through outcomes such as Failed, Cancelled and
 * Invalid.
 */
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Audit
{

    public enum ActivityStatus
    {
        Pending,
        InProgress,
        Successful,
        Failed,
        Cancelled,
        Invalid
    }
}
