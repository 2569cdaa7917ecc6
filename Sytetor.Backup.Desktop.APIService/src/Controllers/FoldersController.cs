/*
 * Exposes REST endpoints under api/backup/folders that turn HTTP calls into calls on a folder
 * backup service and a reinstall service, then shape the replies as HTTP results. Most actions
 * build a request through the backup service's context message factory, passing the controller
 * itself and any payload, await the matching service method and return the response's Data. The
 * actions handle a failed result in different ways: some throw the response's exception, while
 * others map a false Data to 401, 404, 400 or 500. The GET repair action delegates to the POST one
 * with a null body. The verifyUpload actions set a property on the injected backup service instead
 * of sending a request.
 */
using System.Diagnostics.CodeAnalysis;
using AutoMapper;
using Microsoft.AspNetCore.Mvc;
using Sytetor.Backup.Desktop.APIService.Models;
using Sytetor.Backup.Desktop.APIService.Models.Files;
using Sytetor.Backup.Desktop.APIService.Models.Folders;
using Sytetor.Backup.Desktop.APIService.Models.Common;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.APIService.Controllers;

/// <summary>
/// The [controller] token resolves to "folders", so every route below is relative to
/// api/backup/folders.
/// </summary>
[Route("api/backup/[controller]")]
[ApiController]
public class FoldersController : ControllerBase
{
    private readonly IFolderBackupService _folderBackupService;

    private readonly ILogger<FoldersController> _logger;

    private readonly IMapper _mapper;

    /// <summary>
    /// Only the reinstall and reinstall-tasks endpoints use this service; every other action goes
    /// through the backup service.
    /// </summary>
    private readonly IReinstallService _reinstallService;

    public FoldersController(IFolderBackupService folderBackupService, ILogger<FoldersController> logger, IMapper mapper,
        IReinstallService reinstallService)
    {
        _folderBackupService = folderBackupService;
        _logger = logger;
        _mapper = mapper;
        _reinstallService = reinstallService;
    }

    // GET
    [HttpGet]
    public async Task<IEnumerable<MonitoredFolder>> GetAsync([AllowNull] [FromQuery] bool getAll = false)
    {
        // When getAll is true, the query uses AssetOriginFilter.Any. Otherwise it is limited to
        // AssetOriginFilter.LocalUser, which is also the default when the query string omits the
        // flag.
        IServiceRequest<RootFoldersQuery> request =
            _folderBackupService.Context.MessageFactory
                .CreateServiceRequest(this, _folderBackupService.Context.MessageFactory.CreateRootFoldersQuery(
                    getAll ? AssetOriginFilter.Any : AssetOriginFilter.LocalUser));
        
        var response = await _folderBackupService.GetRootFoldersAsync(request);

        return response.Data;
    }

    [HttpGet("excluded")]
    public async Task<IEnumerable<MonitoredFolder>> GetExcludedFoldersAsync()
    {
        IServiceRequest request =
            _folderBackupService.Context.MessageFactory.CreateServiceRequest(this);
        
        var response = await _folderBackupService.GetExcludedFoldersAsync(request);

        return response.Data;
    }

    [HttpPost]
    public async Task<Folder> PostAsync(AddFolderRequest request)
    {
        // These two values replace whatever the client sent. Every folder added here is recorded
        // with origin LocalUser and a manual synchronization start type.
        request.Origin = AssetOrigin.LocalUser;
        request.SynchronizationStartType = ActivityFireType.Manual;

        IServiceRequest<AddFolderRequest> serviceRequest =
            _folderBackupService.Context.MessageFactory.CreateServiceRequest(this, request);
        
        var response = await _folderBackupService.AddAsync(serviceRequest); 
        
        // The response is checked for failure before its Data is handed back to the client.
        response.ThrowIfFailed("Invalid response!");

        return response.Data;
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteAsync(long id)
    {
        var request =
            _folderBackupService.Context.MessageFactory.CreateServiceRequest(this,
                _folderBackupService.Context.ObjectFactory.CreateRemoveFolderRequest(id,
                    false, true)); 
        var result = await _folderBackupService.RemoveAsync(request);

        // A false Data becomes a 401 whose ApiResponse body carries the policy-folder message. A
        // true Data gives a bare 200.
        return !result.Data
            ? Unauthorized(new ApiResponse<string> { Data = "Policy folder cannot be removed!" })
            : Ok();
    }

    [HttpGet("start")]
    public async Task<string> StartAsync()
    {
        // The service result is not inspected. "Ok" is returned whenever the awaited call
        // completes without throwing.
        await _folderBackupService.StartAsync(_folderBackupService.Context.MessageFactory.CreateServiceRequest(this));

        return "Ok";
    }

    [HttpGet("{id}/folders")]
    public async Task<IEnumerable<Folder>> GetFoldersAsync(long id)
    {
        var request = _folderBackupService.Context.MessageFactory.CreateServiceRequest(this, id);
        
        var folders = await _folderBackupService.GetFoldersAsync(request);

        return folders.Data;
    }

    [HttpGet("{id}/files")]
    public async Task<FilePageInfo> GetPagedFilesAsync(long id, int page = 1, int perPage = 50, string search = "",
        FilterType type = FilterType.All, bool recursive = false)
    {
        // The filtered, paged branch runs only when the query string has at least one parameter. A
        // request such as GET .../5/files with no query string skips it, so the page and perPage
        // defaults are ignored and the full list comes back as one page. GET .../5/files?page=2
        // takes this branch.
        if (Request.Query.Count > 0)
        {
            // Folder-name searches force recursive to true, even if the client passed
            // recursive=false.
            if (type == FilterType.FolderName || type == FilterType.FolderAndFileName)
            {
                recursive = true;
            }


            var paginationRequest = new PaginationRequest
            {
                Page = page,
                PerPage = perPage
            };

            var request = new FilterRequest
            {
                FolderId = id,
                Recursive = recursive,
                SearchWord = search,
                Type = type,
                PaginationRequest = paginationRequest
            };

            var serviceRequest = _folderBackupService.Context.MessageFactory.CreateServiceRequest(this, request);
            
            var serviceResponse = await _folderBackupService.GetFilesAsync(serviceRequest);

            // The service's pagination data is converted to the API PaginationInfo model through
            // AutoMapper.
            return new FilePageInfo
            {
                Files = serviceResponse.Data.Objects,
                PaginationInfo = _mapper.Map<PaginationInfo>(serviceResponse.Data.PaginationInfo)
            };
        }

        var rq = _folderBackupService.Context.MessageFactory.CreateServiceRequest(this, id);
        var response = await _folderBackupService.GetFilesAsync(rq);

        // The unpaged fallback builds its pagination from the result size. For example, 120 files
        // give Page 1, PerPage 120 and TotalRecords 120.
        return new FilePageInfo
        {
            Files = response.Data,
            PaginationInfo = new PaginationInfo
            {
                Page = 1,
                PerPage = response.Data.Count(),
                TotalRecords = response.Data.Count()
            }
        };
    }

    /// <summary>
    /// Initializes the archival of the given folders's inner files.
    /// </summary>
    /// <param name="id">Monitored id of a monitored folder</param>
    /// <returns>A text showing the status.</returns>
    [HttpPost("{id}/archive")]
    public async Task<string> PostArchiveAsync(long id)
    {
        var request =
            _folderBackupService.Context.MessageFactory.CreateServiceRequest(this, id);
        
        // A true Data returns the status text. Otherwise the exception carried by the response is
        // thrown, so the client gets an error instead of a status string.
        var response = await _folderBackupService.InitArchiveAsync(request);

        if (response.Data)
            return "Initiated";

        throw response.Exception;
    }

    [HttpPost("{id}/exclude")]
    public async Task<IActionResult> PostExcludeAsync(long id)
    {
        var request = _folderBackupService.Context.MessageFactory.CreateServiceRequest(this, id);
        
        // The result flag is wrapped in an ApiResponse and always sent with 200, even when Data is
        // false.
        var result = await _folderBackupService.AddFolderToExclusion(request);

        return Ok(new ApiResponse<bool> { Data = result.Data });
    }

    [HttpPost("{id}/include")]
    public async Task<IActionResult> PostIncludeAsync(long id)
    {
        var request = _folderBackupService.Context.MessageFactory.CreateServiceRequest(this, id);
        
        var result = await _folderBackupService.RemoveFolderFromExclusion(request);

        return Ok(new ApiResponse<bool> { Data = result.Data });
    }

    [HttpPost("{id}/revert")]
    public async Task<string> PostRevertAsync(long id, [FromBody] RestoreFolderRequest request)
    {
        // The folder id from the route overwrites any FolderId supplied in the body.
        request.FolderId = id;

        IServiceRequest<RestoreFolderRequest> serviceRequest =
            _folderBackupService.Context.MessageFactory.CreateServiceRequest(this, request);
        
        // This follows the same pattern as archiving: "Initiated" on true, otherwise the
        // response's exception is thrown.
        var response = await _folderBackupService.InitRestoreAsync(serviceRequest);

        if (response.Data)
            return "Initiated";

        throw response.Exception;
    }

    [HttpGet("syncall")]
    public async Task<IActionResult> SyncAllAsync()
    {
        // This call takes no request object. A false result is reported as 404.
        var response = await _folderBackupService.ManualSynchronizeAsync();

        return !response.Data ? NotFound() : Ok();
    }

    [HttpPost("repair")]
    public async Task<IActionResult> RepairMonitoredFolderAsync(
        [FromBody] SynchronizationRequest synchronizationRequest, [FromQuery] long? monitoredFolderId = null,
        [FromQuery] SyncReason? type = null, [FromQuery] bool cancelCurrentSync = false)
    {
        // The body is null when the GET overload calls in, and the request is then built from the
        // query values. When a body is present, the query parameters are ignored.
        if (synchronizationRequest is null)
        {
            synchronizationRequest = new SynchronizationRequest
            {
                MonitoredFolderId = monitoredFolderId,
                Reason = type,
                CancelCurrentSync = cancelCurrentSync,
            };
        }

        // A missing reason defaults to Regular, whether the request came from the body or from the
        // query.
        synchronizationRequest.Reason = synchronizationRequest.Reason ?? SyncReason.Regular;


        IServiceRequest<SynchronizationRequest> request =
            _folderBackupService.Context.MessageFactory.CreateServiceRequest(this, synchronizationRequest);
        
        var response =
            await _folderBackupService.StartCustomSynchronizationAsync(request);

        // A false result becomes a 500 whose content is the response exception's message, or null
        // when no exception is attached.
        return !response.Data ? StatusCode(500, response.Exception?.Message) : Ok();
    }


    [HttpGet("repair")]
    public async Task<IActionResult> RepairMonitoredFolderAsync([FromQuery] long? monitoredFolderId,
        [FromQuery] SyncReason? type,
        [FromQuery] bool cancelCurrentSync = false)
    {
        // Passing null as the body makes the POST action build the request from these query
        // values. Its result is returned unchanged.
        var response = await RepairMonitoredFolderAsync(null, monitoredFolderId, type, cancelCurrentSync);

        return response;
    }

    [HttpGet("reinstall")]
    public async Task<IActionResult> ReinstallAsync(bool overwrite = false)
    {
        // The overwrite flag is passed straight to the reinstall service. A false result becomes a
        // bare 400.
        var response = await _reinstallService.ReinstallAsync(overwrite);

        return response.Data ? Ok() : BadRequest();
    }

    [HttpGet("reinstall-tasks")]
    public async Task<IEnumerable<ReinstallTaskDto>> ReinstallTasksAsync()
    {
        var response = await _reinstallService.GetReinstallTasksAsync();

        // The reinstall tasks are mapped to the API DTO type through AutoMapper.
        return _mapper.Map<IEnumerable<ReinstallTaskDto>>(response.Data);
    }

    [HttpGet("restore-tasks")]
    public async Task<IEnumerable<RestoreTaskDTO>> GetRestoreTasksAsync()
    {
        var response = await _folderBackupService.GetRestoreTasksAsync();

        var result = response.Data;

        // The restore tasks are mapped to RestoreTaskDTO in the same way.
        return _mapper.Map<IEnumerable<RestoreTaskDTO>>(result);
    }

    [HttpPost("verifyUpload")]
    public IActionResult Post()
    {
        // The flag is set directly on the injected backup service without building a service
        // request, and the action answers 204.
        _folderBackupService.VerifyUpload = true;

        return NoContent();
    }

    [HttpDelete("verifyUpload")]
    public IActionResult Delete()
    {
        // The matching DELETE clears the same flag and also answers 204.
        _folderBackupService.VerifyUpload = false;

        return NoContent();
    }
}
