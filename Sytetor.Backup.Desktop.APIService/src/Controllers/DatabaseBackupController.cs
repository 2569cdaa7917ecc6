/*
 * Exposes the database-backup operations over HTTP: testing a server connection, listing its
 * databases, managing backup tasks, reading task status and history, listing stored backup items
 * and versions, and starting or cancelling downloads. Every action follows one pipeline. The
 * incoming DTO or route value is mapped with AutoMapper into a domain payload and wrapped by
 * `_databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, payload)`. The
 * matching `IDatabaseBackupService` method is awaited, its response is checked by a `ThrowIf…`
 * helper, and `Data` is mapped back to DTOs. Each body runs as a lambda inside the base class's
 * `TryApiResponseCustomAsync` or `TryApiResponseAsync`, so any throw from a check leaves the
 * lambda through that wrapper.
 */
using Autofac.Core;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.APIService.Controllers;
using Sytetor.Backup.Desktop.APIService.Models.Common;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Request;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Response;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.TwoWay;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.APIService.Controllers
{
    /// <summary>
    /// `[controller]` resolves to the class name minus its "Controller" suffix, giving the prefix
    /// api/DatabaseBackup. `[ApiController]` turns on attribute-route-only dispatch, binding-source
    /// inference for parameters, and automatic 400 responses when model validation fails.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class DatabaseBackupController : ApiControllerBase
    {
        /// <summary>
        /// Kept here and also handed to the base constructor; no action in this class writes to it
        /// directly.
        /// </summary>
        private readonly ILogger<DatabaseBackupController> _logger;

        private readonly IDatabaseBackupService _databaseBackupService;
        /// <summary>
        /// Only `DoDateTestAsync` uses this; every other action goes through
        /// `_databaseBackupService`.
        /// </summary>
        private readonly ILoggingService _loggingService;

        /// <summary>
        /// Carries every DTO-to-domain and domain-to-DTO conversion in this class, so a missing
        /// profile mapping surfaces at run time inside the wrapped lambda rather than at compile
        /// time.
        /// </summary>
        private readonly IMapper _mapper;

        /// <summary>
        /// All four dependencies are constructor-injected, and none is checked for null here.
        /// </summary>
        public DatabaseBackupController(ILogger<DatabaseBackupController> logger, IMapper mapper, IDatabaseBackupService databaseBackupService, ILoggingService loggingService) : base(logger)
        {
            _logger = logger;

            _mapper = mapper;

            _databaseBackupService = databaseBackupService;
            _loggingService = loggingService;
        }

        /// <summary>
        /// POST carries the connection details in the body rather than the query string. The result
        /// is a plain bool produced by the wrapper.
        /// </summary>
        [HttpPost("testconnection")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]

        public async Task<ActionResult<bool>> TestDatabaseConnectionAsync([FromBody] DatabaseConnectionInfoDto databaseConnectionInfo)
        {
            // The trailing `false` is handed to `TryApiResponseCustomAsync` alongside the lambda;
            // most other `Custom` calls in this class pass no second argument.
            var response = await TryApiResponseCustomAsync(async () =>
            {
                // Converts the wire DTO into the domain `DatabaseConnectionInfo` the service
                // expects; the same conversion is repeated in
                // `ReadDatabaseListFromDatabaseServerAsync`.
                var databaseConnectionInfoObj = _mapper.Map<DatabaseConnectionInfo>(databaseConnectionInfo);

                // The factory receives `this` together with the payload, and every action builds
                // its request this same way.
                var databaseBackupServiceRequest = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, databaseConnectionInfoObj);

                var databaseBackupServiceResponse = await _databaseBackupService.TestDatabaseConnectionAsync(databaseBackupServiceRequest);

                // The check is made against the expected value `true` with the given message. The
                // lambda only reaches `return true` when that check does not throw.
                databaseBackupServiceResponse.ThrowIfFailedOrNot(true, "Couldn't connect to database!");

                return true;
            }, false);

            return response;
        }

        /// <summary>
        ///  Read databases from server and retrurn info
        /// </summary>

        [HttpPost("databaselist")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]

        public async Task<ActionResult<IEnumerable<DatabaseBackupItemSummaryDto>>> ReadDatabaseListFromDatabaseServerAsync([FromBody] DatabaseConnectionInfoDto databaseConnectionInfo)
        {
            // Uses the same connection DTO as the connection test, so a client can post the
            // identical body to both endpoints.
            var response = await TryApiResponseCustomAsync(async () =>
            {
                var databaseConnectionInfoObj = _mapper.Map<DatabaseConnectionInfo>(databaseConnectionInfo);
                var databaseBackupServiceRequest = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, databaseConnectionInfoObj);

                var databaseBackupServiceResponse = await _databaseBackupService.ReadDatabaseListAsync(databaseBackupServiceRequest);

                // The failure check comes before mapping, so `Data` is only mapped once the
                // response has passed `ThrowIfFailed`.
                databaseBackupServiceResponse.ThrowIfFailed("Couldn't read the database list from the server!");

                return _mapper.Map<IEnumerable<DatabaseBackupItemSummaryDto>>(databaseBackupServiceResponse.Data);
            });

            return response;
        }

        /// <summary>
        ///  Get database backup tasks
        /// </summary>

        [HttpGet("tasks")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<IEnumerable<DatabaseBackupTaskSummaryInfoDto>>> GetDatabaseBackupTasksAsync([FromQuery] bool isDeleted = false)
        {
            // Bound from the query string, e.g. GET api/DatabaseBackup/tasks?isDeleted=true. When
            // the parameter is absent, `false` is sent to the service.
            var response = await TryApiResponseCustomAsync(async () =>
            {
                // A bare `bool` is the whole payload of the service request here.
                var serviceRequest = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, isDeleted);

                var serviceResponse = await _databaseBackupService.GetDatabaseBackupTasksAsync(serviceRequest);

                serviceResponse.ThrowIfFailed("Couldn't get database backup task list!");

                return _mapper.Map<IEnumerable<DatabaseBackupTaskSummaryInfoDto>>(serviceResponse.Data);
            });

            return response;
        }

        [HttpGet("task")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]

        public async Task<ActionResult<IEnumerable<DatabaseBackupTaskSummaryInfoDto>>> GetDatabaseBackupTaskListAsync([FromQuery] bool isDeleted = false)
        {
            // Same shape and DTO as the "tasks" action, but it calls
            // `GetDatabaseBackupTaskListAsync` instead of `GetDatabaseBackupTasksAsync`. The two
            // routes can therefore return different data for the same `isDeleted` value.
            var response = await TryApiResponseCustomAsync(async () =>
            {
                var serviceRequest = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, isDeleted);

                var serviceResponse = await _databaseBackupService.GetDatabaseBackupTaskListAsync(serviceRequest);

                serviceResponse.ThrowIfFailed("Couldn't get database backup task list!");

                return _mapper.Map<IEnumerable<DatabaseBackupTaskSummaryInfoDto>>(serviceResponse.Data);
            });

            return response;
        }

        /// <summary>
        /// The `:long` constraint means task/status and task/history never match this template,
        /// because "status" and "history" fail the constraint. It also means a non-numeric id gets
        /// no match here instead of reaching the action.
        /// </summary>
        [HttpGet("task/{databaseBackupTaskId:long}")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<DatabaseBackupTaskDto>> GetDatabaseBackupTaskAsync([FromRoute] long databaseBackupTaskId)
        {
            var response = await TryApiResponseCustomAsync(async () =>
            {
                var serviceRequest = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, databaseBackupTaskId);

                var serviceResponse = await _databaseBackupService.GetDatabaseBackupTaskAsync(serviceRequest);

                serviceResponse.ThrowIfFailed("Couldn't get database backup task!");

                return _mapper.Map<DatabaseBackupTaskDto>(serviceResponse.Data);
            });

            return response;
        }

        /// <summary>
        /// POST creates a task and PUT updates one. Both take the same `DatabaseBackupTaskDto` body
        /// but map it to different request-data types.
        /// </summary>
        [HttpPost("task")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<DatabaseBackupTaskDto>> CreateDatabaseBackupTaskAsync([FromBody] DatabaseBackupTaskDto databaseBackupTask)
        {
            var response = await TryApiResponseCustomAsync(async () =>
            {
                // Fully qualified, although the `Interoperability.Domains.DatabaseBackup.Models`
                // namespace is also imported at the top of the file.
                var databaseBackupTaskObj = _mapper.Map<Interoperability.Domains.DatabaseBackup.Models.DatabaseBackupTaskCreateRequestData>(databaseBackupTask);

                var serviceRequest = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, databaseBackupTaskObj);

                var serviceResponse = await _databaseBackupService.CreateDatabaseBackupTaskAsync(serviceRequest);

                // `ThrowIfFailedOrNull` is used here rather than `ThrowIfFailed`, so a response
                // whose `Data` is null is rejected before mapping.
                serviceResponse.ThrowIfFailedOrNull($"Invalid response!");

                return _mapper.Map<DatabaseBackupTaskDto>(serviceResponse.Data);
            });

            return response;
        }

        [HttpPut("task")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<DatabaseBackupTaskDto>> UpdateDatabaseBackupTaskAsync([FromBody] DatabaseBackupTaskDto databaseBackupTask)
        {
            var response = await TryApiResponseCustomAsync(async () =>
            {
                // Update-specific request data; whatever identifies the task to update travels
                // inside the mapped body, not in the route.
                var databaseBackupTaskObj = _mapper.Map<Interoperability.Domains.DatabaseBackup.Models.DatabaseBackupTaskUpdateRequestData>(databaseBackupTask);

                var serviceRequest = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, databaseBackupTaskObj);

                var serviceResponse = await _databaseBackupService.UpdateDatabaseBackupTaskAsync(serviceRequest);

                serviceResponse.ThrowIfFailedOrNull($"Invalid response!");

                return _mapper.Map<DatabaseBackupTaskDto>(serviceResponse.Data);
            });

            return response;
        }

        /// <summary>
        /// Unlike the task reads, this goes through `TryApiResponseAsync`, and the declared result
        /// is an `ApiResponse` wrapper rather than a bare value.
        /// </summary>
        [HttpDelete("task/{databaseBackupTaskId:long}")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<ApiResponse>> DeleteDatabaseBackupTaskAsync([FromRoute] long databaseBackupTaskId)
        {
            var response = await TryApiResponseAsync(async () =>
            {
                var serviceRequest = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, databaseBackupTaskId);

                var serviceResponse = await _databaseBackupService.DeleteDatabaseBackupTaskAsync(serviceRequest);

                // The check is made against `true`, and the lambda then returns a bool. For
                // example, a successful response with `Data == true` returns true, while any other
                // combination is handled by the check before the return.
                serviceResponse.ThrowIfFailedOrNot(true, "Couldn't delete database backup task!");

                // Both flags are combined so the returned value depends on the outcome as well as
                // the payload.
                return serviceResponse.IsSuccessful && serviceResponse.Data;
            });

            return response;
        }

        /// <summary>
        /// No task id is involved here, which is how this action differs from the per-task status
        /// route below.
        /// </summary>
        [HttpGet("task/status")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<IEnumerable<DatabaseBackupItemStatusDto>>> GetDatabaseBackupTaskListStatusAsync()
        {
            var response = await TryApiResponseCustomAsync(async () =>
            {
                // Casting `null` to `long?` gives the factory a typed payload.
                // `GetDatabaseBackupItemsStatusAsync` then receives the same request type from
                // both status actions: null here, a concrete id in the per-task version.
                var serviceRequest = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, (long?)null);

                var serviceResponse = await _databaseBackupService.GetDatabaseBackupItemsStatusAsync(serviceRequest);

                // Static-call form of the same `ThrowIfFailed` helper that other actions invoke as
                // an extension method.
                ServiceExtensions.ThrowIfFailed(serviceResponse, "Couldn't get database backup task history data!");

                return _mapper.Map<IEnumerable<DatabaseBackupItemStatusDto>>(serviceResponse.Data);
            });

            return response;
        }

        /// <summary>
        /// This template has no `:long` constraint, unlike the other task/{id} routes. A
        /// non-numeric id therefore matches the route and fails binding to the `long` parameter,
        /// which `[ApiController]` reports as a 400.
        /// </summary>
        [HttpGet("task/{databaseBackupTaskId}/status")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<IEnumerable<DatabaseBackupItemStatusDto>>> GetDatabaseBackupTaskStatusAsync([FromRoute] long databaseBackupTaskId)
        {
            var response = await TryApiResponseCustomAsync(async () =>
            {
                // The explicit `(long?)` cast makes the payload type match the null case above, so
                // both status actions build identical request types.
                var serviceRequest = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, (long?)databaseBackupTaskId);

                var serviceResponse = await _databaseBackupService.GetDatabaseBackupItemsStatusAsync(serviceRequest);

                ServiceExtensions.ThrowIfFailed(serviceResponse, "Couldn't get database backup task history data!");

                return _mapper.Map<IEnumerable<DatabaseBackupItemStatusDto>>(serviceResponse.Data);
            });

            return response;
        }

        /// <summary>
        /// Two templates share one action. Via task/history the route value is absent and
        /// `databaseBackupTaskId` stays null; via task/{id}/history it carries that id.
        /// </summary>
        [HttpGet("task/history")]
        [HttpGet("task/{databaseBackupTaskId}/history")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<DatabaseBackupItemHistoryPageInfo>> GetDatabaseBackupTaskHistoryAsync(int page = 1, int perPage = 50, [FromRoute] long? databaseBackupTaskId = null)
        {
            // `page` and `perPage` come from the query string with defaults 1 and 50. They are
            // passed on unvalidated, so zero or negative values reach the service as given.
            var response = await TryApiResponseCustomAsync(async () =>
            {
                // For example, ?page=3&perPage=20 produces `Page = 3, PerPage = 20`. Whether that
                // means items 41–60 is up to the service.
                var paginationInput = new PaginationRequest
                {
                    Page = page,
                    PerPage = perPage
                };

                // A null `DatabaseBackupTaskId` here means no specific task was named in the
                // route.
                var getDatabaseHistoryForBackupTaskRequest = new DatabaseBackupTaskHistoryRequest
                {
                    PaginationRequest = paginationInput,
                    DatabaseBackupTaskId = databaseBackupTaskId
                };

                var serviceRequest = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, getDatabaseHistoryForBackupTaskRequest);

                var serviceResponse = await _databaseBackupService.GetDatabaseBackupTaskHistoryAsync(serviceRequest);

                serviceResponse.ThrowIfFailed("Couldn't get database backup task history data!");

                // The page object carries both the mapped history rows (`Data.Objects`) and the
                // mapped pagination info, so the client can request following pages.
                return new DatabaseBackupItemHistoryPageInfo
                {
                    DatabaseBackupItemHistoriesDto = _mapper.Map<IEnumerable<DatabaseBackupItemHistoryDto>>(serviceResponse.Data.Objects),
                    PaginationInfo = _mapper.Map<Models.PaginationInfo>(serviceResponse.Data.PaginationInfo)
                };
            });

            return response;
        }

        /// <summary>
        /// POST with the `:long` constraint; the action only triggers the task and returns a
        /// bool-based `ApiResponse`.
        /// </summary>
        [HttpPost("task/{databaseBackupTaskId:long}/run")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<ApiResponse>> RunDatabaseBackupTaskAsync([FromRoute] long databaseBackupTaskId)
        {
            var response = await TryApiResponseAsync(async () =>
            {
                var serviceRequest = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, databaseBackupTaskId);

                var serviceResponse = await _databaseBackupService.RunDatabaseBackupTaskAsync(serviceRequest);

                // The message is built before the check runs. It appends `Exception?.Message`, so
                // with no exception the null concatenates as empty and only the fixed text
                // remains.
                serviceResponse.ThrowIfFailedOrNot(true, "Couldn't run database backup task! " + serviceResponse.Exception?.Message);

                // Same success-and-data combination used by delete and cancel.
                return serviceResponse.IsSuccessful && serviceResponse.Data;
            });

            return response;
        }

        /// <summary>
        /// Unlike run and delete, cancel uses `TryApiResponseCustomAsync` and declares a bare
        /// `bool` result instead of an `ApiResponse`.
        /// </summary>
        [HttpPost("task/{databaseBackupTaskId:long}/cancel")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<bool>> CancelDatabaseBackupTaskAsync([FromRoute] long databaseBackupTaskId)
        {
            // The route id is the whole payload; the service decides what cancelling means for
            // that task.
            var response = await TryApiResponseCustomAsync(async () =>
            {
                var serviceRequest = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, databaseBackupTaskId);

                var serviceResponse = await _databaseBackupService.CancelDatabaseBackupTaskAsync(serviceRequest);

                serviceResponse.ThrowIfFailedOrNot(true, "Couldn't cancel database backup task!");

                return serviceResponse.IsSuccessful && serviceResponse.Data;
            });

            return response;
        }

        /// <summary>
        /// Route "databasefromcloud" (singular) takes no parameters. It is distinct from the paged
        /// "databasesfromcloud" overload below.
        /// </summary>
        [HttpGet("databasefromcloud")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<IEnumerable<DatabaseBackupItemDto>>> GetDatabaseBackupItemListFromCloudAsync()
        {
            var response = await TryApiResponseCustomAsync(async () =>
            {
                // The page is fixed at 1 with 100 per page, and the pagination info is dropped
                // from the result. When the service honours paging, items past the first 100 are
                // not returned by this endpoint.
                var paginationInput = new PaginationRequest { Page = 1, PerPage = 100 };
                var databaseBackupItemRequest = new DatabaseBackupItemRequest { PaginationRequest = paginationInput };
                var serviceRequest = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, databaseBackupItemRequest);

                var getDatabaseBackupItemListResponse = await _databaseBackupService.GetDatabaseBackupItemListFromCloudAsync(serviceRequest);

                getDatabaseBackupItemListResponse.ThrowIfFailed("Couldn't get database backup items!");

                // Only `Data.Objects` is mapped; `Data.PaginationInfo` is ignored here.
                return _mapper.Map<IEnumerable<DatabaseBackupItemDto>>(getDatabaseBackupItemListResponse.Data.Objects);
            });

            return response;
        }

        /// <summary>
        /// Paged and filtered version of the cloud list. `search` defaults to "" and both status
        /// filters default to `All` when absent from the query string.
        /// </summary>
        [HttpGet("databasesfromcloud")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<DbBackupItemPageInfo>> GetDatabaseBackupItemListFromCloudAsync(int page = 1, int perPage = 50, string search = "", BackupStatusType backupStatusType = BackupStatusType.All, LastBackupStatusType lastBackupStatusType = LastBackupStatusType.All)
        {
            var response = await TryApiResponseCustomAsync(async () =>
            {

                var paginationInput = new PaginationRequest
                {
                    Page = page,
                    PerPage = perPage
                };

                // All filters travel in one request object. The "databases" action builds the
                // identical object but calls the non-cloud service method.
                var databaseBackupItemRequest = new DatabaseBackupItemRequest
                {
                    PaginationRequest = paginationInput,
                    SearchWord = search,
                    BackupStatusType = backupStatusType,
                    LastBackupStatusType = lastBackupStatusType,
                };

                var serviceRequest = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, databaseBackupItemRequest);

                var getDatabaseBackupItemListResponse = await _databaseBackupService.GetDatabaseBackupItemListFromCloudAsync(serviceRequest);

                getDatabaseBackupItemListResponse.ThrowIfFailed("Couldn't get database backup items!");

                return new DbBackupItemPageInfo
                {
                    DbBackupItemDto = _mapper.Map<IEnumerable<DatabaseBackupItemDto>>(getDatabaseBackupItemListResponse.Data.Objects),
                    PaginationInfo = _mapper.Map<Models.PaginationInfo>(getDatabaseBackupItemListResponse.Data.PaginationInfo)
                };
            });

            return response;
        }


        /// <summary>
        /// Mirrors "databasefromcloud" (fixed page 1 of 100, objects only) but calls
        /// `GetDatabaseBackupItemListAsync`.
        /// </summary>
        [HttpGet("database")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<IEnumerable<DatabaseBackupItemDto>>> GetDatabaseBackupItemListAsync()
        {
            var response = await TryApiResponseCustomAsync(async () =>
            {
                // Same fixed first page of 100 as the cloud variant, with the same loss of later
                // items when the service pages.
                var paginationInput = new PaginationRequest { Page = 1, PerPage = 100 };
                var databaseBackupItemRequest = new DatabaseBackupItemRequest { PaginationRequest = paginationInput };
                var serviceRequest = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, databaseBackupItemRequest);

                var getDatabaseBackupItemListResponse = await _databaseBackupService.GetDatabaseBackupItemListAsync(serviceRequest);

                getDatabaseBackupItemListResponse.ThrowIfFailed("Couldn't get database backup items!");

                return _mapper.Map<IEnumerable<DatabaseBackupItemDto>>(getDatabaseBackupItemListResponse.Data.Objects);
            });

            return response;
        }

        /// <summary>
        /// Mirrors "databasesfromcloud" parameter for parameter; only the service method differs.
        /// </summary>
        [HttpGet("databases")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<DbBackupItemPageInfo>> GetDatabaseBackupItemListAsync(int page = 1, int perPage = 50, string search = "", BackupStatusType backupStatusType = BackupStatusType.All, LastBackupStatusType lastBackupStatusType = LastBackupStatusType.All)
        {
            var response = await TryApiResponseCustomAsync(async () =>
            {

                var paginationInput = new PaginationRequest
                {
                    Page = page,
                    PerPage = perPage
                };

                var databaseBackupItemRequest = new DatabaseBackupItemRequest
                {
                    PaginationRequest = paginationInput,
                    SearchWord = search,
                    BackupStatusType = backupStatusType,
                    LastBackupStatusType = lastBackupStatusType,
                };

                var serviceRequest = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, databaseBackupItemRequest);

                var getDatabaseBackupItemListResponse = await _databaseBackupService.GetDatabaseBackupItemListAsync(serviceRequest);

                getDatabaseBackupItemListResponse.ThrowIfFailed("Couldn't get database backup items!");

                return new DbBackupItemPageInfo
                {
                    DbBackupItemDto = _mapper.Map<IEnumerable<DatabaseBackupItemDto>>(getDatabaseBackupItemListResponse.Data.Objects),
                    PaginationInfo = _mapper.Map<Models.PaginationInfo>(getDatabaseBackupItemListResponse.Data.PaginationInfo)
                };
            });

            return response;
        }

        /// <summary>
        /// The route value is named a cloud id and is used in two places: as the request payload
        /// and as the `DatabaseId` stamped onto every returned version.
        /// </summary>
        [HttpGet("database/{databaseBackupItemCloudId}/versions")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<IEnumerable<DatabaseVersionDto>>> GetDatabaseVersionListAsync([FromRoute] long databaseBackupItemCloudId)
        {
            var response = await TryApiResponseCustomAsync(async () =>
            {
                var serviceRequest = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, databaseBackupItemCloudId);

                var serviceResponse = await _databaseBackupService.GetDatabaseBackupItemVersionListAsync(serviceRequest);

                serviceResponse.ThrowIfFailed($"Invalid response!");

                // `ToList()` materializes the mapped sequence, so the loop below changes the same
                // objects that are returned.
                var versionList = _mapper.Map<IEnumerable<DatabaseVersionDto>>(serviceResponse.Data).ToList();

                // Fills `DatabaseId` with the route id on every version. For example, GET
                // database/42/versions returns versions that each carry `DatabaseId = 42`,
                // whatever the mapper produced for that field.
                foreach (var id in versionList)
                {
                    id.DatabaseId = databaseBackupItemCloudId;
                }

                return versionList.AsEnumerable();
            });

            return response;
        }

        /// <summary>
        /// Starts downloads described by the posted request; the outcome is reported only as a bool
        /// inside an `ApiResponse`.
        /// </summary>
        [HttpPost("database/download")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<ApiResponse>> DownloadDatabasesAsync([FromBody] DatabaseBackupDownloadRequestDto databaseBackupDownloadRequest)
        {
            var response = await TryApiResponseAsync(async () =>
            {
                // The DTO-to-domain mapping runs before any service call, so a mapping failure
                // stops the action before a download is attempted.
                var databaseBackupDownloadRequestData = _mapper.Map<DatabaseBackupDownloadRequestData>(databaseBackupDownloadRequest);

                var serviceRequest = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, databaseBackupDownloadRequestData);

                var serviceResponse = await _databaseBackupService.DownloadDatabasesAsync(serviceRequest);

                serviceResponse.ThrowIfFailedOrNot(true, $"The requested download is unsuccessful!"); ;

                return serviceResponse.IsSuccessful && serviceResponse.Data;
            });

            return response;
        }

        /// <summary>
        /// Takes the same `DatabaseVersionDto` shape that the versions endpoint returns with
        /// `DatabaseId` filled, so a client can post those entries back to cancel their downloads.
        /// </summary>
        [HttpPost("database/canceldownloads")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<ApiResponse>> CancelDatabaseDownloadsAsync([FromBody] IEnumerable<DatabaseVersionDto> databases)
        {
            var response = await TryApiResponseAsync(async () =>
            {
                // Each version DTO becomes a `DatabaseBackupDownloadItemInfo`, and the whole
                // sequence is the service payload.
                var databaseDetails = _mapper.Map<IEnumerable<DatabaseBackupDownloadItemInfo>>(databases);

                var serviceRequest = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this, databaseDetails);

                var serviceResponse = await _databaseBackupService.CancelDatabaseDownloadsAsync(serviceRequest);

                serviceResponse.ThrowIfFailedOrNot(true, $"The download cancel request is unsuccessful!"); ;

                return serviceResponse.IsSuccessful && serviceResponse.Data;
            });

            return response;
        }

        /// <summary>
        /// GET on "database/download/" sits beside the POST on "database/download"; the HTTP verb
        /// tells the two actions apart.
        /// </summary>
        [HttpGet("database/download/")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<ApiResponse<IEnumerable<DatabaseBackupDownloadStatusDto>>>> GetDatabaseDownloadListAsync()
        {
            // The trailing `null` is passed to `TryApiResponseAsync` alongside the lambda.
            var response = await TryApiResponseAsync(async () =>
            {
                // The one-argument factory overload is used here because this request has no
                // payload.
                var serviceRequest = _databaseBackupService.Context.MessageFactory.CreateServiceRequest(this);

                var serviceResponse = await _databaseBackupService.GetDatabaseDownloadListAsync(serviceRequest);


                // Starts as null so that the value returned after a failed mapping is null rather
                // than unassigned.
                IEnumerable<DatabaseBackupDownloadStatusDto> downloadStatusDtos = null;

                // The mapping is attempted before the response is checked. A mapping exception is
                // caught and only written to the console, so it never reaches the wrapper.
                try
                {
                    downloadStatusDtos = _mapper.Map<IEnumerable<DatabaseBackupDownloadStatusDto>>(serviceResponse.Data);

                }
                catch (System.Exception ex)
                {
                    Console.WriteLine(ex);
                }

                // Runs after the mapping attempt. A failed service response still throws here even
                // when mapping succeeded, and a successful one returns whatever the mapping
                // produced, possibly null.
                serviceResponse.ThrowIfFailed($"Invalid response!"); ;

                return downloadStatusDtos;
            }, null);

            return response;
        }

        /// <summary>
        /// Accepts a `DateTime` as the JSON body, so the body must be a JSON date string rather
        /// than an object.
        /// </summary>
        [HttpPost("datetest")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<ApiResponse<DateTime>>> DoDateTestAsync([FromBody] DateTime date)
        {
            var response = await TryApiResponseAsync(async () =>
            {
                // Builds logging settings with `LogLevel.Error` and three `true` flags. The same
                // settings object feeds both logging calls below.
                var applySettingsRequestData = _loggingService.Context.MessageFactory.CreateLoggingSettings(LogLevel.Error, true, true, true);
                // One request instance is reused for both `WriteTestLogsAsync` and
                // `ApplySettingsAsync`.
                var applySettingsRequest = _loggingService.Context.MessageFactory.CreateServiceRequest(this, applySettingsRequestData);

                // Test logs are written before the settings are applied. Neither `logResponse` nor
                // `applySettingsResponse` is inspected, so a failure in either does not change the
                // result.
                var logResponse = await _loggingService.WriteTestLogsAsync(applySettingsRequest);

                var applySettingsResponse = await _loggingService.ApplySettingsAsync(applySettingsRequest);

                // `ToUniversalTime` leaves a value of kind `Utc` unchanged and treats `Local` or
                // `Unspecified` values as local time. For example, 14:00 sent without an offset on
                // a server at UTC+02:00 comes back as 12:00 UTC.
                return date.ToUniversalTime();
            }, default);

            return response;
        }
    }
}
