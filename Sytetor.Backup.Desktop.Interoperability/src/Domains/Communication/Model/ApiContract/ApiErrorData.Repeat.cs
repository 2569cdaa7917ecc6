/*
 * Carries the message text and integer code of an error that the API reports.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract
{
    public class ApiErrorData
    {
        public string Message { get; set; }
        public int Code { get; set; }
    }
}
