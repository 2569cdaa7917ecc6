/*
 * Declares a client, also a component bound to the communication context, whose one member asks
 * asynchronously whether the cloud service can be accessed.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

/// <summary>
/// IGenericApiClient interface
/// </summary>
public interface IGenericApiClient : IServiceClient, IComponent<ICommunicationContext>
{
    Task<bool> HasSytetorCloudServiceAccessAsync();
}
