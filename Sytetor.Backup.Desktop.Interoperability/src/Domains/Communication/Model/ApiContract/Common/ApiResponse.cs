/*
 * Empty base type that response models such as HeartBeatResponseInfo derive from.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Common
{
    public class ApiResponse
    {

    }
}
