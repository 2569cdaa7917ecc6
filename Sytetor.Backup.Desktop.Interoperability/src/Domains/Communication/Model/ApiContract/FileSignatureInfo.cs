/*
 * File signature type; it declares no members and holds no data.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract
{
    public class FileSignatureInfo
    {
    }
}
