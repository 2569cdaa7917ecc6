/*
 * Exposes the shared Notification model under an API-side name without adding members.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Notification;

namespace Sytetor.Backup.Desktop.APIService.Models.Application
{
    public class ApplicationNotificationDto: Notification
    {
        
    }
}
