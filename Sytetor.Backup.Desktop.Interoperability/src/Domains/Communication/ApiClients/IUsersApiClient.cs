using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

/// <summary>
/// Contract for the current user's account policy. The result may be null.
/// </summary>
public interface IUsersApiClient : IServiceClient, IComponent<ICommunicationContext>
{
    /// <summary>
    /// Gets the common and user specific policy.
    /// </summary>
    /// <returns>The account policy.</returns>
    Task<AccountPolicy?> GetMyPolicyAsync();
}
