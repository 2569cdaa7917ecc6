/*
 * Declares a detection service that lists detected extensions, suppresses an alert, reports an
 * RWStatus and updates notifications. SuppressAlert and GetStatus are synchronous, unlike the
 * other two calls.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Service;
public interface IRWDetectionService : IService<IRWDetectionServiceContext>, IDisposable
{
    Task<IServiceResponse<IEnumerable<string>>> GetDetectedExtensionsAsync(IServiceRequest request);
    IServiceResponse<bool> SuppressAlert();
    IServiceResponse<RWStatus> GetStatus();
    Task<IServiceResponse<bool>> UpdateNotificationsAsync(IServiceRequest request);
}
