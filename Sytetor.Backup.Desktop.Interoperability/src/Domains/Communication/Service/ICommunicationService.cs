using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Service;

/// <summary>
/// Handles all communications with cloud
/// </summary>
public interface ICommunicationService : IService<ICommunicationContext>
{
    /// <summary>
    /// Login to cloud service
    /// </summary>
    /// <returns>login result</returns>
    Task<IServiceResponse<LoginResult>> LoginToCloudServiceAsync(IServiceRequest<LoginInfo> request);

    /// <summary>
    /// Login blind to cloud service
    /// </summary>
    /// <returns>login result</returns>
    Task<IServiceResponse<LoginResult>> LoginBlindToCloudServiceAsync(
        IServiceRequest<LoginInfo> request
    );
    
    /// <summary>
    /// Login to cloud service with the refresh token the request carries
    /// </summary>
    /// <returns>login result</returns>
    Task<IServiceResponse<LoginResult>> LoginToCloudServiceByRefreshTokenAsync(IServiceRequest<string> request);

    /// <summary>
    /// Gets cloud service status
    /// </summary>
    Task<IServiceResponse<CloudServiceStatus>> GetCloudServiceStatusAsync(IServiceRequest request);

    /// <summary>
    /// Sets token for service authentication
    /// </summary>
    Task<IServiceResponse<bool>> SetTokenAsync(IServiceRequest<string> request, string refreshToken = "");

    /// <summary>
    /// Clears token for service authentication
    /// </summary>
    Task<IServiceResponse<bool>> ClearTokenAsync(IServiceRequest<string> request);
}
