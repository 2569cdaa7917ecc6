/*
 * Maps a service-layer result onto an HTTP reply wrapped in ApiResponse, using the calling
 * controller to build either a 200 or a 500 status result.
 */
using Microsoft.AspNetCore.Mvc;
using Sytetor.Backup.Desktop.APIService.Controllers;
using Sytetor.Backup.Desktop.APIService.Models.Common;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

namespace Sytetor.Backup.Desktop.APIService.Extensions
{
    public static class ServiceExtensions
    {
        public static ActionResult<ApiResponse<TServiceResponse>> ToApiResponse<TServiceResponse>(this IServiceResponse<TServiceResponse> serviceResponse,ApiControllerBase controller)
        {
            // A failed service response becomes status 500; Data is still passed through, and the
            // message falls back to "Failed!" when no exception was recorded.
            if (!serviceResponse.IsSuccessful)
            {
                return controller.StatusCode(500, new ApiResponse<TServiceResponse>
                {
                    Data = serviceResponse.Data,
                    Message = serviceResponse.Exception?.Message??"Failed!",
                    IsSuccessful = false
                });
            }

            // Success always answers 200 with the fixed message "Ok." and the service's Data.
            return controller.Ok(new ApiResponse<TServiceResponse>
            {
                Data = serviceResponse.Data,
                Message = "Ok.",
                IsSuccessful = true
            });
        }
    }
}
