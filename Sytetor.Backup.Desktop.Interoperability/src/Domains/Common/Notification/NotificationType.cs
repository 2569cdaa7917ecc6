/*
 * Severities from 2 to 4; the values 0 and 1 have no named member.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Notification
{
    public enum NotificationType
    {
        Information=2,
        Warning=3,
        Error=4
    }
}
