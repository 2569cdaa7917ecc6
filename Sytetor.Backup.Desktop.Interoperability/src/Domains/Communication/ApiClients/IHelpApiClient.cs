/*
 * Declares a client that fetches the help menu contract and submits a help-send contract, getting
 * back a response contract.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Help;
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

/// <summary>
/// Extends only IServiceClient, unlike most clients in this namespace, which also implement
/// IComponent&lt;ICommunicationContext&gt;.
/// </summary>
public interface IHelpApiClient : IServiceClient
{
    Task<HelpMenuApiContract> GetHelpMenu();

    Task<HelpSendApiContractResponse> CreateHelpSend(HelpSendApiContract helpSendApiContract);

}
