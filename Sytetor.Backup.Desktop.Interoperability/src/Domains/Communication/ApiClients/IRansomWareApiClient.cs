using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Ransomware;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

/// <summary>
/// Contract for ransomware data: it fetches the safe and detected extension lists and reports or
/// suppresses detections. Report and suppress take the same notification type, so only the method
/// chosen tells the service which action the user took.
/// </summary>
public interface IRansomWareApiClient : IServiceClient, IComponent<ICommunicationContext>
{
    /// <summary>
    /// Gets safe extensions from cloud
    /// </summary>
    Task<IEnumerable<RecognizedExtensionInfo>> GetSafeExtensionsAsync();

    /// <summary>
    /// Gets known detected extensions from cloud
    /// </summary>
    Task<IEnumerable<RecognizedExtensionInfo>> GetDetectedExtensionsAsync();

    /// <summary>
    /// Suspicious extension occurred process name
    /// </summary>
    Task<bool> ReportSuspiciousExtensionAsync(SuspiciousExtensionInfo extension);

    /// <summary>
    /// Suspicious extension occurred notification send
    /// </summary>
    Task<bool> ReportDetectionAsync(NotificationInfo notification);
    /// <summary>
    /// When user select to open when extension stopped
    /// </summary>
    Task<bool> SuppressDetectionAsync(NotificationInfo notification);
}
