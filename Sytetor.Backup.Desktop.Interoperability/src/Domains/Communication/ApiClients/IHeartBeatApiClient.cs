using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.HeartBeat;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

/// <summary>
/// Contract for reading heartbeats and sending the client's own heartbeat to the cloud service.
/// </summary>
public interface IHeartBeatApiClient : IServiceClient, IComponent<ICommunicationContext>
{
    /// <summary>
    /// Gets all available heartbeats.
    /// </summary>
    Task<IEnumerable<HeartBeatResponseInfo>> GetHeartBeatsAsync();

    /// <summary>
    /// Gets my heartbeats.
    /// </summary>
    Task<IEnumerable<HeartBeatInfo>> GetMyHeartBeatsAsync();

    /// <summary>
    /// Gets heartbeat info.
    /// </summary>
    /// <param name="id">ID of heartbeat.</param>
    /// <returns>Heartbeat info.</returns>
    Task<HeartBeatInfo> GetHeartBeatAsync(long id);

    /// <summary>
    /// Sends one heartbeat and returns the service's reply, which comes back as a separate response
    /// type rather than the heartbeat that was sent.
    /// </summary>
    Task<HeartBeatSendResponseInfo> SendHeartBeatAsync(HeartBeatInfo heartBeat);
}
