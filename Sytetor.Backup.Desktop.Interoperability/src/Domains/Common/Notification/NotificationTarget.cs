/*
 * Bit flags for notification recipients; Both sets both bits, giving 3.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Notification;

[Flags]
public enum NotificationTarget
{
    AgentGui = 1 << 0,
    BackEnd = 1 << 1,
    Both = AgentGui | BackEnd
}
