/*
 * Builds the detection domain's API contract objects: a suspicious-extension record from a name
 * and description, and a detection notification.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Ransomware;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Factory;

namespace Sytetor.Backup.Desktop.RWDetection.Factories;

public class RWDetectionObjectFactory: ObjectFactory, IRWDetectionObjectFactory{
    public SuspiciousExtensionInfo CreateSuspiciousExtension(string extension, string description) => new SuspiciousExtensionInfo{
        Name = extension, Description = description
    };

    /// <summary>
    /// Date is taken when this method runs, in local time.
    /// </summary>
    public NotificationInfo CreateDetectionNotification(string extension) => new NotificationInfo{
        Extension = extension, Date = DateTime.Now
    };
}
