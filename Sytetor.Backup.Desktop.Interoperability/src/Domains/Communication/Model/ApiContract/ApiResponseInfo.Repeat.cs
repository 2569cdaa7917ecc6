/*
 * Response body whose only content is a Message string.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract
{
    public class ApiResponseInfo
    {
        public string Message { get; set; }
    }
}
