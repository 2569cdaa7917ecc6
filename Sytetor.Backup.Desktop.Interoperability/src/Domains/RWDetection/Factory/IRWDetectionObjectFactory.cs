/*
 * Declares a factory for API contract objects: a suspicious extension with its description, and a
 * notification for one detected extension.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Ransomware;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Factory;
public interface IRWDetectionObjectFactory : IObjectFactory
{
    SuspiciousExtensionInfo CreateSuspiciousExtension(string extension, string description);
    NotificationInfo CreateDetectionNotification(string extension);
}
