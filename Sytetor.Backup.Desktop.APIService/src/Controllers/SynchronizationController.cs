/*
 * Exposes the file upload service's synchronization over HTTP under api/synchronization: listing
 * past runs, starting a run and reporting the current status. It derives directly from
 * ControllerBase and returns plain values rather than wrapped API responses.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Microsoft.AspNetCore.Mvc.Infrastructure;

namespace Sytetor.Backup.Desktop.APIService.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class SynchronizationController : ControllerBase
    {

        private readonly IFileUploadService _uploadService;
        private readonly IWebHostEnvironment _env;

        public SynchronizationController(IFileUploadService uploadService, IWebHostEnvironment env)
        {
            _uploadService = uploadService;
            _env = env;
        }

        
        // GET api/<SynchronizationController>
        [HttpGet("history")]
        public async Task<IEnumerable<SynchronizationInfo>> GetAsync()
        {
            var serviceResponse = await _uploadService.GetSynchronizationListAsync();
            // A failed response becomes a generic Exception carrying the service's exception
            // message. If the service supplied no exception, the message is null and Exception
            // falls back to its default text.
            if (!serviceResponse.IsSuccessful)
            {
                throw new Exception(serviceResponse.Exception?.Message);
            }

            return serviceResponse.Data;
        }

        // GET api/<SynchronizationController>
        [HttpGet("start")]
        public async Task<string> GetStartAsync()
        {
            // The start request carries only this controller as its origin and no payload.
            var response = await _uploadService.StartAsync(
                _uploadService.Context.MessageFactory.CreateServiceRequest(this));
            // Only Data is read: true gives "started" and false gives "failed".
            return response.Data ? "started" : "failed";
        }

        // GET api/<SynchronizationController>
        [HttpGet("status")]
        public IActionResult GetStatus()
        {
            // Status is turned into a string and wrapped in an anonymous object, so the body is a
            // JSON object with a single status field.
            return Ok(new {status = _uploadService.Status.ToString()});
        }
    }
}
