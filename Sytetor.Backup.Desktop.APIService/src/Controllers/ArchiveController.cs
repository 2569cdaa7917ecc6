/*
 * Exposes HTTP endpoints that hand archive work to the archive service: listing archive folders,
 * reading one archive's status by id, and archiving a folder path. The status and archive actions
 * first wrap their query argument in a service request built by the service context's message
 * factory. Every action then awaits the service and checks IsSuccessful. On failure it logs
 * through the service's own logger and answers 500 with the exception message. On success it
 * either maps the data to an API model with AutoMapper or returns it as is.
 */
using AutoMapper;
using Microsoft.AspNetCore.Mvc;

using Sytetor.Backup.Desktop.APIService.Models.Archive;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Sytetor.Backup.Desktop.APIService.Controllers;

/// <summary>
/// The [controller] token resolves to "Archive", so the actions answer under api/Archive/folders
/// and api/Archive/status.
/// </summary>
[Route("api/[controller]")]
[ApiController]
public class ArchiveController : ControllerBase
{
    private readonly ILogger<ArchiveController> _logger;
    private readonly IMapper _mapper;
    private readonly IArchiveService _archiveService;
    private readonly IFileSystemDiscoveryService _fileSystemDiscoveryService;

    public ArchiveController(ILogger<ArchiveController> logger, IMapper mapper, IFileSystemDiscoveryService fileSystemDiscoveryService, IArchiveService archiveService)
    {
        _logger = logger;
        _mapper = mapper;
        _fileSystemDiscoveryService = fileSystemDiscoveryService;
        _archiveService = archiveService;
    }

    [HttpGet("folders")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status500InternalServerError)]
    public async Task<ActionResult<IEnumerable<ArchiveFolderListResponse>>> ArchiveFoldersList()
    {
        // Listing needs no caller input, so no service request is built here.
        var response = await _archiveService.GetAllArchiveAsync();
        if (!response.IsSuccessful)
        {
            _archiveService.Logger.LogComponentError(response.Exception, _archiveService, "Unknown exception!");
            // Exception may be null on an unsuccessful response; the null-conditional then sends a
            // 500 with no message text.
            return StatusCode(StatusCodes.Status500InternalServerError, response.Exception?.Message);
        }

        // AutoMapper must have a map from the service data to ArchiveFolderListResponse, or this
        // call throws at runtime.
        var apiResponse = _mapper.Map<IEnumerable<ArchiveFolderListResponse>>(response.Data);
        return Ok(apiResponse);
    }

    [HttpGet("status")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status500InternalServerError)]
    public async Task<ActionResult<ArchiveStatusResponse>> ArchiveStatus([FromQuery] long archiveId)
    {
        // archiveId binds from the query string, and a non-numeric value makes [ApiController]
        // validation answer 400 before this method runs.
        var serviceRequest = _archiveService.Context.MessageFactory.CreateServiceRequest(this, archiveId);
        var response = await _archiveService.GetArchiveAsync(serviceRequest);
        if (!response.IsSuccessful)
        {
            _archiveService.Logger.LogComponentError(response.Exception, _archiveService, "Unknown exception!");
            return StatusCode(StatusCodes.Status500InternalServerError, response.Exception?.Message);
        }

        var apiResponse = _mapper.Map<ArchiveStatusResponse>(response.Data);
        return Ok(apiResponse);
    }

    [HttpPost("folders")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status500InternalServerError)]
    public async Task<ActionResult<bool>> ArchiveFolder([FromQuery] string folderPath)
    {
        // The path goes to the service exactly as received, with no check in this controller.
        var serviceRequest = _archiveService.Context.MessageFactory.CreateServiceRequest(this, folderPath);
        var response = await _archiveService.ArchiveAsync(serviceRequest);
        if (!response.IsSuccessful)
        {
            _archiveService.Logger.LogComponentError(response.Exception, _archiveService, "Unknown exception!");
            return StatusCode(StatusCodes.Status500InternalServerError, response.Exception?.Message);
        }
        
        // The service's bool result is returned directly, without any mapping.
        return Ok(response.Data);
    }
}
