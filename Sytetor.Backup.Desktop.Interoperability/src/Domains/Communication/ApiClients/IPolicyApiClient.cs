using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

/// <summary>
/// Contract for reading account policies and the folders a policy manages. Folder lookup takes the
/// policy's cloud ID.
/// </summary>
public interface IPolicyApiClient : IServiceClient, IComponent<ICommunicationContext>
{
    /// <summary>
    /// Get policies owned by user.
    /// </summary>
    /// <returns>Policies owned by user.</returns>
    Task<IEnumerable<AccountPolicy>> GetPoliciesAsync();

    /// <summary>
    /// Get specified policy.
    /// </summary>
    /// <param name="id">ID of policy</param>
    /// <returns>Specified policy</returns>
    Task<AccountPolicy> GetPolicyAsync(long id);

    /// <summary>
    /// Gets managed folders of the policy.
    /// </summary>
    /// <param name="policyCloudId">CloudId of the policy.</param>
    /// <returns>Policy folders.</returns>
    Task<PolicyFolders> GetPolicyFoldersAsync(long policyCloudId);
}
