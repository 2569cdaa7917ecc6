/*
 * Response wrapper carrying a single message string from the server.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract
{
    public class ApiResponseInfo
    {
        public string Message { get; set; }
    }
}
