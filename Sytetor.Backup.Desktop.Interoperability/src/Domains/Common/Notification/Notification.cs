/*
 * A plain record of one notification: its id, its time, an optional source component, its type,
 * target and priority, and optional header and content text.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Notification;

public class Notification
{    
    public Guid Id { get; set; }

    public DateTime DateTime { get; set; }

    public IComponent? Source { get; set; }

    public NotificationType Type { get; set; }

    public NotificationTarget Target { get; set; }
    
    public NotificationPriority Priority { get; set; }

    public string? Header { get; set; }

    public string? Content { get; set; }
}
