/*
 * Common envelope for API replies: a success flag and a message, with a generic subclass that adds
 * a typed Data payload.
 */
namespace Sytetor.Backup.Desktop.APIService.Models.Common
{
    public class ApiResponse
    {
        public bool IsSuccessful { get; set; }
        public string Message { get; set; }
    }

    public class ApiResponse<TResponseData>:ApiResponse
    {
        public TResponseData Data { get; set; }
    }
    
    
}
