/*
 * Serves the RWDetection service's status over HTTP and lets a client suppress its alert; both
 * actions return only the Data of the status response.
 */
namespace Sytetor.Backup.Desktop.APIService.Controllers
{
    using Microsoft.AspNetCore.Mvc;
    using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Service;

    [Route("api/[controller]")]
    [ApiController]
    public class RWDetectionController : ControllerBase
    {
        private readonly IRWDetectionService _service;

        public RWDetectionController(IRWDetectionService service)
        {
            _service = service;
        }

        [HttpGet("status")]
        public IActionResult Get()
        {
            var response = _service.GetStatus();
            return Ok(response.Data);
        }

        [HttpPut("supress")]
        public IActionResult Put()
        {
            // Suppression runs before the status read, so the returned status already reflects it.
            _service.SuppressAlert();
            var response = _service.GetStatus();
            return Ok(response.Data);
        }
    }
}
