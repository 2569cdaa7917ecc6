/*
 * Priorities rise from 1 to 4; the default value 0 matches no member.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Notification
{
    public enum NotificationPriority
    {
        Low=1,
        Medium=2,
        High=3,
        Critical=4
    }
}
