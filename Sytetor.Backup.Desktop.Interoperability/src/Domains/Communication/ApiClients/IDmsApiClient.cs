/*
 * Declares a service client and communication component whose single call fetches a License
 * configuration model.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients
{
    using Base.Encapsulation.Component;
    using Configuration.Model;

    public interface IDMSApiClient : IServiceClient, IComponent<ICommunicationContext>
    {
        Task<License> GetLicenseAsync();
    }
}
