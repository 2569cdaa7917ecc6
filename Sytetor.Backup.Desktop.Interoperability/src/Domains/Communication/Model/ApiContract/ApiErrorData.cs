/*
 * Error payload pairing a message text with an integer code.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract
{
    public class ApiErrorData
    {
        public string Message { get; set; }

        public int Code { get; set; }
    }
}
