/*
 * Exposes HTTP endpoints for USN database backups: databases on the system, backup task
 * create/read/update/delete, running and cancelling tasks, paged backup items, versions, history
 * and status, downloads, SQL file listing and restores. Most actions follow the same path. A
 * base-class wrapper (TryApiResponseCustomAsync, TryApiResponseAsync or TryApiResponse) runs the
 * body, which builds a service request with the USN service's MessageFactory (passing the
 * controller as requester), calls the service, checks the response with a ThrowIf… helper and maps
 * the data to DTOs through AutoMapper. Running a task goes through IDatabaseBackupService, and
 * restores go through IUsnRestoreManager. Downloads and restores are started without awaiting, and
 * their progress is read through separate status endpoints.
 */
using Microsoft.AspNetCore.Mvc;
using Sytetor.Backup.Desktop.APIService.Models;
using Sytetor.Backup.Desktop.APIService.Models.Common;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Response;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Request;
using Sytetor.Backup.Desktop.APIService.Models.USNDatabaseBackup;
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.UsnFile;

namespace Sytetor.Backup.Desktop.APIService.Controllers
{
    /// <summary>
    /// The [controller] token is replaced by the class name without its "Controller" suffix, so
    /// every route below starts with api/UsnDatabaseBackup.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class UsnDatabaseBackupController : ApiControllerBase
    {
        /// <summary>
        /// Converts between service-layer models and the API DTOs. The restore region uses the
        /// MapTo extension instead of this mapper.
        /// </summary>
        private readonly AutoMapper.IMapper _mapper;
        private readonly IUsnDatabaseBackupService _usnDatabaseBackupService;
        /// <summary>
        /// Only the actions in the USN Restore region use this manager.
        /// </summary>
        private readonly IUsnRestoreManager _usnRestoreManager;
        /// <summary>
        /// Only RunUsnDbBackupTaskAsync uses this service. Every other call goes to
        /// _usnDatabaseBackupService, including the creation of the request passed here.
        /// </summary>
        private readonly IDatabaseBackupService _databaseBackupService;

        /// <summary>
        /// All dependencies come from dependency injection. The logger is handed to the base class,
        /// which holds the shared response wrappers.
        /// </summary>
        public UsnDatabaseBackupController(ILogger<UsnDatabaseBackupController> logger, AutoMapper.IMapper mapper, 
            IUsnDatabaseBackupService usnDatabaseBackupService, IUsnRestoreManager usnRestoreManager, 
            IDatabaseBackupService databaseBackupService) : base(logger)
        {
            this._mapper = mapper;
            this._usnDatabaseBackupService = usnDatabaseBackupService;
            this._usnRestoreManager = usnRestoreManager;
            this._databaseBackupService = databaseBackupService;
        }

        /// <summary>
        /// GET api/UsnDatabaseBackup/databasesInSystem. The service call is synchronous even though
        /// it runs inside the async wrapper.
        /// </summary>
        [HttpGet("databasesInSystem")]
        public async Task<ActionResult<IEnumerable<USNDatabaseDataDto>>> GetAllDatabaseListInSystemAsync()
        {
            return await TryApiResponseCustomAsync(async () =>
            {
                // This request carries no payload, only the requester and a default
                // (never-cancelled) token.
                var serviceRequest = this._usnDatabaseBackupService.Context.MessageFactory.CreateServiceRequest(
                    requester: this,
                    cancellationToken: default
                );

                var serviceResponse = this._usnDatabaseBackupService.GetAllDatabaseListInSystem(request: serviceRequest);
                // The service response is checked before its Data is mapped, so a failure surfaces
                // with this message instead of as an empty list.
                serviceResponse.ThrowIfFailed("Couldn't read the database list from the server!");

                var result = _mapper.Map<IEnumerable<USNDatabaseDataDto>>(serviceResponse.Data);

                return result;
            });
        }


        /// <summary>
        /// The isDeleted flag comes from the query string, is false when omitted, and is forwarded
        /// unchanged as the request data. The service decides which tasks match it.
        /// </summary>
        [HttpGet("task")]
        public async Task<ActionResult<IEnumerable<USNDbBackupTaskSummaryDto>>> GetUsnDbBackupTaskListAsync([FromQuery] bool isDeleted = false)
        {
            return await TryApiResponseCustomAsync(async () =>
            {
                var isDeletedRequest = _usnDatabaseBackupService.Context.MessageFactory.CreateServiceRequest(
                    requester: this,
                    requestData: isDeleted,
                    cancellationToken: default
                );

                var usnDatabasebackupTask = await this._usnDatabaseBackupService.GetUsnDbBackupTaskListAsync(
                request: isDeletedRequest);
                usnDatabasebackupTask.ThrowIfFailed("Couldn't get usn database backup task list!");

                var result = _mapper.Map<IEnumerable<USNDbBackupTaskSummaryDto>>(usnDatabasebackupTask.Data);

                return result;
            });
        }

        /// <summary>
        /// The :long constraint means a non-numeric id does not match this route at all, so the
        /// action is never reached for it.
        /// </summary>
        [HttpGet("task/{usnDbBackupTaskId:long}")]
        public async Task<ActionResult<UsnDbBackupTaskDto>> GetUsnDbBackupTaskAsync([FromRoute] long usnDbBackupTaskId)
        {
            return await TryApiResponseCustomAsync(async () =>
            {
                var usnDbBackupTaskIdRequest = _usnDatabaseBackupService.Context.MessageFactory.CreateServiceRequest(
                    requester: this,
                    requestData: usnDbBackupTaskId,
                    cancellationToken: default
                );

                var usnDatabasebackupTask = await this._usnDatabaseBackupService.GetUsnDbBackupTaskAsync(
                request: usnDbBackupTaskIdRequest);
                usnDatabasebackupTask.ThrowIfFailed("Couldn't get usn database backup task!");

                var result = _mapper.Map<UsnDbBackupTaskDto>(usnDatabasebackupTask.Data);

                return result;
            });
        }

        /// <summary>
        /// The body DTO is both the input shape and the returned shape. It is mapped to
        /// create-request data going in and mapped back from the created task coming out.
        /// </summary>
        [HttpPost("task")]
        public async Task<ActionResult<UsnDbBackupTaskDto>> CreateUsnDbBackupTaskAsync([FromBody] UsnDbBackupTaskDto usnDbBackupTaskDto)
        {
            return await TryApiResponseCustomAsync(async () =>
            {
                var databasebackuptask = _mapper.Map<DatabaseBackupTaskCreateRequestData>(usnDbBackupTaskDto);

                var taskCreateRequest = _usnDatabaseBackupService.Context.MessageFactory.CreateServiceRequest(
                    requester: this,
                    requestData: databasebackuptask,
                    cancellationToken: default);

                var usnDatabasebackupTask = await this._usnDatabaseBackupService.CreateUsnDbBackupTaskAsync(request: taskCreateRequest);
                // Unlike plain ThrowIfFailed, this variant is also given a null-data case to
                // reject, so the mapping below is not fed a missing task.
                usnDatabasebackupTask.ThrowIfFailedOrNull("Couldn't create usn database backup task!");

                var result = _mapper.Map<UsnDbBackupTaskDto>(usnDatabasebackupTask.Data);

                return result;
            });

        }

        /// <summary>
        /// Same flow as create, except the DTO is mapped to DatabaseBackupTaskUpdateRequestData and
        /// the service's update call is used.
        /// </summary>
        [HttpPut("task")]
        public async Task<ActionResult<UsnDbBackupTaskDto>> UpdateUsnDbBackupTaskAsync([FromBody] UsnDbBackupTaskDto usnDbBackupTaskDto)
        {
            return await TryApiResponseCustomAsync(async () =>
            {
                var databasebackuptask = _mapper.Map<DatabaseBackupTaskUpdateRequestData>(usnDbBackupTaskDto);

                var taskUpdateRequest = _usnDatabaseBackupService.Context.MessageFactory.CreateServiceRequest(
                    requester: this,
                    requestData: databasebackuptask,
                    cancellationToken: default);

                var usnDatabasebackupTask = await this._usnDatabaseBackupService.UpdateUsnDbBackupTaskAsync(request: taskUpdateRequest);
                usnDatabasebackupTask.ThrowIfFailedOrNull("Couldn't create usn database backup task!");

                var result = _mapper.Map<UsnDbBackupTaskDto>(usnDatabasebackupTask.Data);

                return result;
            });

        }

        /// <summary>
        /// Uses TryApiResponseAsync rather than the Custom variant, so the caller gets an
        /// ApiResponse envelope around the boolean result.
        /// </summary>
        [HttpDelete("task/{usnDbBackupTaskId:long}")]
        public async Task<ActionResult<ApiResponse>> DeleteUsnDbBackupTaskAsync([FromRoute] long usnDbBackupTaskId)
        {
            return await TryApiResponseAsync(async () =>
            {
                var usnDbBackupTaskIdRequest = _usnDatabaseBackupService.Context.MessageFactory.CreateServiceRequest(
                    requester: this,
                    requestData: usnDbBackupTaskId,
                    cancellationToken: default
                );

                var usnDatabasebackupTask = await this._usnDatabaseBackupService.DeleteUsnDbBackupTaskAsync(
                request: usnDbBackupTaskIdRequest);
                // The expected value true is passed in, so a response whose Data is not true is
                // treated like a failure as well as an unsuccessful one.
                usnDatabasebackupTask.ThrowIfFailedOrNot(true, "Couldn't delete usn database backup task!");

                // The outcome is true only when the service reported success and its Data flag is
                // true. For example, IsSuccessful = true with Data = false yields false.
                var result = usnDatabasebackupTask.IsSuccessful && usnDatabasebackupTask.Data;

                return result;
            });

        }

        [HttpPost("task/bulkDelete")]
        public async Task<ActionResult<ApiResponse>> BulkDeleteUsnDbBackupTaskAsync([FromBody] BulkUsnDeleteRequest request)
        {
            return await TryApiResponseAsync(async () =>
            {
                // No cancellation token is passed here, unlike the other requests in this
                // controller. A failed bulk delete is thrown, so the wrapper answers with a failure.
                var taskIdList = _usnDatabaseBackupService.Context.MessageFactory.CreateServiceRequest(
                   requester: this,
                   requestData: request.IdList);

                (await this._usnDatabaseBackupService.DeleteUsnDbBackupTasksAsync(request: taskIdList)).ThrowIfFailed("Couldn't delete usn database backup tasks!");

            });
        }


        /// <summary>
        /// Paging, search and both status filters come from the query string. Without them, the
        /// request asks for page 1 with 50 items per page and the All value for both status types.
        /// </summary>
        [HttpGet("dbBackupItems")]
        public async Task<ActionResult<UsnDbBackupItemPageInfo>> GetUsnDbBackupItemListAsync(
            int page = 1,
            int perPage = 50,
            string search = "",
            BackupStatusType backupStatusType = BackupStatusType.All,
            LastBackupStatusType lastBackupStatusType = LastBackupStatusType.All)
        {
            return await TryApiResponseCustomAsync(async () =>
            {
                // The query values are packed into the single request model the service expects,
                // with paging nested inside it.
                var paginationRequest = new PaginationRequest { Page = page, PerPage = perPage };
                var backupItemRequestModel = new DatabaseBackupItemRequest()
                {
                    PaginationRequest = paginationRequest,
                    SearchWord = search,
                    BackupStatusType = backupStatusType,
                    LastBackupStatusType = lastBackupStatusType
                };

                var serviceRequest = this._usnDatabaseBackupService.Context.MessageFactory.CreateServiceRequest(
                    requester: this,
                    requestData: backupItemRequestModel,
                    cancellationToken: default
                );

                var serviceResponse = await this._usnDatabaseBackupService.GetUsnDatabaseBackupItemListAsync(request: serviceRequest);
                serviceResponse.ThrowIfFailed("Couldn't get usn database backup items!");

                // Only the item objects go through the mapper. The service's PaginationInfo is
                // assigned as it is, unlike the history endpoint, which maps it.
                return new UsnDbBackupItemPageInfo
                {
                    UsnDbBackupItemDto = _mapper.Map<IEnumerable<UsnDbBackupItemDto>>(serviceResponse.Data.Objects),
                    PaginationInfo = serviceResponse.Data.PaginationInfo
                };
            });

        }

        /// <summary>
        /// Veri tabanınının veri çoğaltma öğesinin kimliğini yol değişkeni olarak alan özel bir HTTP GET isteğini Veritabanı sürumü listeleme işlemini gerçekleştirir.
        /// </summary>
        /// <param name="databaseBackupItemCloudId">Veri tabanın Veri çoğaltma işlemine ait değer.</param>
        /// <returns></returns>
        [HttpGet("database/{databaseBackupItemCloudId}/versions")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<IEnumerable<DatabaseVersionDto>>> GetDatabaseVersionListAsync(
           [FromRoute] long databaseBackupItemCloudId)
        {
            // The route value is the backup item's cloud id. It is sent as the request data and
            // later written onto every returned version.
            return await TryApiResponseCustomAsync(async () =>
            {
                var backupItemIdRequestModel = this._usnDatabaseBackupService.Context.MessageFactory.CreateServiceRequest(
                    requester: this,
                    requestData: databaseBackupItemCloudId,
                    cancellationToken: default
                );

                var serviceResponse = await this._usnDatabaseBackupService.GetUsnDatabaseBackupItemVersionListAsync(
                request: backupItemIdRequestModel);
                serviceResponse.ThrowIfFailed("Invalid response!");

                // ToList materialises the mapped sequence, so the DatabaseId values set in the
                // loop stay on the same objects that are returned.
                var databaseFileList = _mapper.Map<IEnumerable<DatabaseVersionDto>>(serviceResponse.Data).ToList();
                foreach (var item in databaseFileList)
                {
                    // Each version is stamped with the id from the route, so the client can tie
                    // every entry back to the item it asked about.
                    item.DatabaseId = databaseBackupItemCloudId;
                }

                return databaseFileList.AsEnumerable();
            });
        }



        /// <summary>
        /// The request is built with the USN service's MessageFactory but handled by the general
        /// database backup service's run method.
        /// </summary>
        [HttpPost("task/{usnDbBackupTaskId:long}/run")]
        public async Task<ActionResult<ApiResponse>> RunUsnDbBackupTaskAsync([FromRoute] long usnDbBackupTaskId)
        {
            return await TryApiResponseAsync(async () =>
            {
                var usnDbBackupTaskIdRequest = this._usnDatabaseBackupService.Context.MessageFactory.CreateServiceRequest(
                    requester: this,
                    requestData: usnDbBackupTaskId,
                    cancellationToken: default
                );

                var serviceResponse = await this._databaseBackupService.RunDatabaseBackupTaskAsync(
                request: usnDbBackupTaskIdRequest);
                // As with delete, the run counts as done only when the response succeeds and its
                // Data is true. Anything else is thrown with this message.
                serviceResponse.ThrowIfFailedOrNot(true, "Couldn't run usn database backup task!");

                var result = serviceResponse.IsSuccessful && serviceResponse.Data;

                return result;
            });
        }

        /// <summary>
        /// Cancellation uses the USN service and returns the same success-and-true boolean as run
        /// and delete.
        /// </summary>
        [HttpPost("task/{usnDbBackupTaskId:long}/cancel")]
        public async Task<ActionResult<ApiResponse>> CancelUsnDatabaseBackupTaskAsync([FromRoute] long usnDbBackupTaskId)
        {
            return await TryApiResponseAsync(async () =>
            {
                var usnDbBackupTaskIdRequest = _usnDatabaseBackupService.Context.MessageFactory.CreateServiceRequest(
                    requester: this,
                    requestData: usnDbBackupTaskId,
                    cancellationToken: default
                );

                var serviceResponse = await this._usnDatabaseBackupService.CancelUsnDatabaseBackupTaskAsync(
                request: usnDbBackupTaskIdRequest);
                serviceResponse.ThrowIfFailedOrNot(true, "Couldn't cancel usn database backup task!");

                var result = serviceResponse.IsSuccessful && serviceResponse.Data;

                return result;
            });

        }

        /// <summary>
        /// Two routes share this action. Through task/history no id is bound, so
        /// DatabaseBackupTaskId is null and the service decides what a null filter covers. Through
        /// task/{id}/history the request is limited to that task.
        /// </summary>
        [HttpGet("task/history")]
        [HttpGet("task/{usnDbBackupTaskId:long}/history")]
        public async Task<ActionResult<UsnDbBackupHistoryPageInfo>> GetUsnDbBackupTaskHistoryAsync(
             int page = 1, int perPage = 50, [FromRoute] long? usnDbBackupTaskId = default)
        {
            return await TryApiResponseCustomAsync(async () =>
            {
                var paginationRequest = new PaginationRequest { Page = page, PerPage = perPage };
                var databaseBackupTaskHistoryRequest = new DatabaseBackupTaskHistoryRequest
                {
                    PaginationRequest = paginationRequest,
                    DatabaseBackupTaskId = usnDbBackupTaskId
                };

                var serviceRequest = this._usnDatabaseBackupService.Context.MessageFactory.CreateServiceRequest(
                    requester: this,
                    requestData: databaseBackupTaskHistoryRequest,
                    cancellationToken: default
                );

                var serviceResponse = await this._usnDatabaseBackupService.GetUsnDatabaseBackupTaskHistoryAsync(
                request: serviceRequest);
                serviceResponse.ThrowIfFailed("Couldn't get usn database backup task history data!");

                // The page info is mapped explicitly to the API model type. The full name picks
                // that type among the imported namespaces that also contain pagination types.
                return new UsnDbBackupHistoryPageInfo
                {
                    UsnDatabaseBackupItemHistoryDto = _mapper.Map<IEnumerable<UsnDatabaseBackupItemHistoryDto>>(serviceResponse.Data.Objects),
                    PaginationInfo = _mapper.Map<Sytetor.Backup.Desktop.APIService.Models.PaginationInfo>(serviceResponse.Data.PaginationInfo)
                };
            });

        }

        /// <summary>
        /// Like history, this action has a route with and without a task id. Without one, the
        /// nullable id stays null when sent to the service.
        /// </summary>
        [HttpGet("task/status")]
        [HttpGet("task/{usnDbBackupTaskId:long}/status")]
        public async Task<ActionResult<IEnumerable<DatabaseBackupItemStatusDto>>> GetUsnDbBackupTaskStatusAsync(
            [FromRoute] long? usnDbBackupTaskId = default)
        {
            return await this.TryApiResponseCustomAsync(async () =>
            {
                // Without an id in the route, the service returns the status of every task's items.
                var idRequest = _usnDatabaseBackupService.Context.MessageFactory.CreateServiceRequest(
                    requester: this,
                    requestData: usnDbBackupTaskId,
                    cancellationToken: default
                );

                // The call returns item statuses, not history, despite the variable name. It is
                // mapped to status DTOs below.
                var historyResponse = await _usnDatabaseBackupService.GetUsnDatabaseBackupItemsStatusAsync(
                    request: idRequest);
                historyResponse.ThrowIfFailed("Couldn't get database backup task history data!");

                var result = _mapper.Map<IEnumerable<DatabaseBackupItemStatusDto>>(historyResponse.Data);

                return result;
            });
        }


        /// <summary>
        /// The body describes what to download. The action only starts the download and does not
        /// wait for it to finish.
        /// </summary>
        [HttpPost("item/download")]
        public async Task<ActionResult<ApiResponse>> DownloadBackupAsync([FromBody] DatabaseBackupDownloadRequestData requestData)
        {
            return await this.TryApiResponseAsync(async () =>
            {
                var request = this._usnDatabaseBackupService.Context.MessageFactory.CreateServiceRequest(
                    requester: this,
                    requestData: requestData,
                    cancellationToken: default);

                // The returned task is not awaited. The wrapper therefore completes as soon as the
                // download has started, and the client follows progress through
                // item/download/status.
                var _ = this._usnDatabaseBackupService.DownloadDatabasesAsync(request: request)
                    .ConfigureAwait(continueOnCapturedContext: true);
            });
        }


        /// <summary>
        /// The counterpart of the download endpoint: it returns the service's download monitors
        /// synchronously inside the ApiResponse envelope.
        /// </summary>
        [HttpGet("item/download/status")]
        public ActionResult<ApiResponse<IEnumerable<UsnDownloadMonitor>>> DownloadStatusAsync()
        {
            return this.TryApiResponse(() =>
            {
                var serviceRequest = this._usnDatabaseBackupService.Context.MessageFactory.CreateServiceRequest(
                    requester: this,
                    cancellationToken: default);
                // No ThrowIf check is applied here. Whatever the service puts in Data is returned.
                var serviceResponse = this._usnDatabaseBackupService.GetDownloadStatus(request: serviceRequest);

                var result = serviceResponse.Data;

                return result;
            });
        }

        /// <summary>
        /// The filter is bound from the query string, and the response is built here directly
        /// rather than through one of the wrappers.
        /// </summary>
        [HttpGet("restore/items")]
        public async Task<UsnSqlFilePaginatedDto> GetSqlFileItems([FromQuery] UsnSqlFileFilter filter)
        {
            var getItemsResponse = await _usnDatabaseBackupService.GetSqlFileItemsAsync(_usnDatabaseBackupService.Context.MessageFactory.CreateServiceRequest(requester: this, requestData: filter, cancellationToken: default));

            // The message and success flag are fixed values. The paging info and the SQL file
            // objects are copied straight from the service's page without mapping.
            var result = new UsnSqlFilePaginatedDto
            {
                Message = "Ok.",
                IsSuccessful = true,
                PaginationInfo = getItemsResponse.Data.PaginationInfo,
                Data = getItemsResponse.Data.Objects
            };

            return result;
        }
        
        #region USN Restore

        /// <summary>
        /// Lists restore orders, converting the service data with the MapTo extension rather than
        /// the injected mapper.
        /// </summary>
        [HttpGet("restores")]
        public async Task<ActionResult<ApiResponse<IEnumerable<RestoreOrderDto>>>> GetRestoreOrders()
        {
            return await TryApiResponseAsync(async () =>
            {
                // The request is created inline with no payload, and the response is used without
                // a ThrowIf check.
                var getRestoreOrderResponse = await _usnDatabaseBackupService.GetRestoresAsync(
                    request: _usnDatabaseBackupService.Context.MessageFactory.CreateServiceRequest(
                        requester: this,
                        cancellationToken: default));

                var result = getRestoreOrderResponse.Data.MapTo<IEnumerable<RestoreOrderDto>>();

                return result;
            });

        }

        /// <summary>
        /// Starts a restore of the posted order. The call returns immediately, and progress is read
        /// through the in-progress endpoints.
        /// </summary>
        [HttpPost("restore")]
        public async Task<ActionResult<ApiResponse>> RestoreDatabases([FromBody] UsnRestoreOrder usnRestoreOrder)
        {
            return await TryApiResponseAsync(async () =>
            {
                // The restore task is not awaited. The empty continuation is attached to it and
                // the result is discarded, so this line only starts the work.
                _usnRestoreManager.Restore(usnRestoreOrder).ContinueWith(task => { });

                // True here means the restore was started, not that it has finished or succeeded.
                return true;
            });

        }

        /// <summary>
        /// Returns the restore manager's current in-progress order as the data-access model itself,
        /// without mapping it to a DTO.
        /// </summary>
        [HttpGet("inprogressRestore")]
        public ActionResult<ApiResponse<Interoperability.Domains.DataAccess.Model.RestoreOrder>> GetInprogressRestore()
        {
            return TryApiResponse(() => _usnRestoreManager.GetInProgressRestoreOrder());
        }

        /// <summary>
        /// Same as the endpoint above, but for the single restore order item currently being
        /// processed.
        /// </summary>
        [HttpGet("inprogressRestoreItem")]
        public ActionResult<ApiResponse<Interoperability.Domains.DataAccess.Model.RestoreOrderItem>> GetInprogressRestoreItem()
        {
            return TryApiResponse(() => _usnRestoreManager.GetInProgressRestoreOrderItem());
        }

        #endregion
    }
}
