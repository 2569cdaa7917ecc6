/*
 * Holds the single Message string returned after a help message is sent.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Help
{
    public class HelpSendApiContractResponse
    {
        public string Message { get; set; }
    }
}
