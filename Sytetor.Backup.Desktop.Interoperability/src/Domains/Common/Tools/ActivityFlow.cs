/*
 * Ways an activity can continue; Proceed is 0 and so the default.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;

public enum ActivityFlow
{
    Proceed,
    Delay,
    Retry,
    Abort,
    Cancel,
    Restart,
    Throw
}
