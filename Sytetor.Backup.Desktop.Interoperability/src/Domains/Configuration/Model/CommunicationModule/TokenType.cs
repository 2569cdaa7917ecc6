/*
 * Token schemes; Bearer is the only member, with value 0.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule
{
    public enum TokenType
    {
        Bearer
    }
}
