/*
 * Talks to the remote backup service over HTTP to manage database backups: schedule task bases
 * under "schedules/tasks", backup tasks and items under "db-backup", run histories under
 * "histories", and SQL file versions under "versions". Domain models are mapped to request
 * contracts through AutoMapper before they are sent, and the service's info contracts are
 * returned. Reads, creates and bulk calls go straight to the shared ApiClient. Single-record
 * updates of task bases, backup tasks and backup items go through the context's activity executor
 * instead, with a timeout, an exception handler and a non-null success check. Every request
 * carries the base class's cancellation token.
 */
using Autofac;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.ScheduledTask;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DatabaseBackupItemInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup.DatabaseBackupItemInfo;
using DatabaseBackupTaskInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup.DatabaseBackupTaskInfo;

namespace Sytetor.Backup.Desktop.Communication.ApiClients
{
    /// <summary>
    /// Implements IDatabaseBackupApiClient on top of ApiClientBase, which supplies ApiClient,
    /// Context, the shared empty query collection and the cancellation token source.
    /// </summary>
    public class DatabaseBackupApiClient : ApiClientBase, IDatabaseBackupApiClient
    {
        /// <summary>
        /// Converts domain models such as TaskBase, DatabaseBackupTask and DatabaseBackupItem into
        /// request contracts. The paginated item list is mapped with Context.Mapper instead.
        /// </summary>
        private readonly IMapper _mapper;
        protected readonly ISynchronizationHelper _synchronizationHelper;

        /// <summary>
        /// The base class gets a selector that reads FileApiServiceUri from configuration. After
        /// that, the injected client's base address and service URI are set here, before any
        /// request method runs.
        /// </summary>
        public DatabaseBackupApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient, IMapper mapper, ISynchronizationHelper synchronizationHelper) : base(lifetimeScope, apiClient, config => config.FileApiServiceUri)
        {
            _mapper = mapper;
            _synchronizationHelper = synchronizationHelper;
            apiClient.BaseAddress = Constants.BackupBaseAddress;
            apiClient.ServiceUri = "sql";
        }

        /// <summary>
        /// Options callback that only sets ExceptionsHandledExternally. In this class it is passed
        /// only by CreateSqlFileVersionAsync.
        /// </summary>
        private void ConfigureApiRequestDefaultOptions(ApiRequestOptions options)
        {
            options.ExceptionsHandledExternally = true;
        }

        public async Task<IEnumerable<TaskBaseInfo>> GetTaskBasesAsync()
        {
            return await ApiClient.GetAsync<IEnumerable<TaskBaseInfo>>("schedules/tasks", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Fetches one task base by its cloud id. The Delete methods call the single-record getters
        /// like this one to check that the record exists.
        /// </summary>
        public async Task<TaskBaseInfo> GetTaskBaseAsync(long taskBaseCloudId)
        {
            return await ApiClient.GetAsync<TaskBaseInfo>($"schedules/tasks/{taskBaseCloudId}", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
        }
        public async Task<IEnumerable<DatabaseBackupTaskInfo>> GetDatabaseBackupTasksAsync()
        {
            return await ApiClient.GetAsync<IEnumerable<DatabaseBackupTaskInfo>>("db-backup/tasks", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
        }

        public async Task<DatabaseBackupTaskInfo> GetDatabaseBackupTaskAsync(long cloudId)
        {
            return await ApiClient.GetAsync<DatabaseBackupTaskInfo>($"db-backup/tasks/{cloudId}", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Builds the query for one page of backup items, always sorted by id ascending, and adds
        /// optional search and status filters. Example: page 2, perPage 20, empty search, Enabled
        /// and Failed send page=2, orderBy=id, orderType=asc, perPage=20, isBackupEnabled="1" and
        /// statusIds="8,6,10,11,3,5".
        /// </summary>
        public async Task<PaginationResponse<DatabaseBackupItemInfo>> GetDatabaseBackupItemsAsync(Interoperability.Domains.DatabaseBackup.Models.DatabaseBackupItemRequest databaseBackupItemRequest)
        {
           Dictionary<string,object> queryParams = new Dictionary<string,object>
            {
                { "page", databaseBackupItemRequest.PaginationRequest.Page },
                { "orderBy", "id" },
                { "orderType", "asc" },
                { "perPage", databaseBackupItemRequest.PaginationRequest.PerPage },
            };

            // The search key is added only when the word is neither null nor empty. A
            // whitespace-only word is still sent.
            if(databaseBackupItemRequest.SearchWord!= string.Empty && databaseBackupItemRequest.SearchWord != null)
            {
                queryParams.Add("search",databaseBackupItemRequest.SearchWord);
            }
           
            // Any BackupStatusType other than Disabled or Enabled adds no isBackupEnabled key, so
            // the list is not filtered on that field.
            if (databaseBackupItemRequest.BackupStatusType == BackupStatusType.Disabled)
            {
                queryParams.Add("isBackupEnabled", "0");
            }else if(databaseBackupItemRequest.BackupStatusType == BackupStatusType.Enabled)
            {
                queryParams.Add("isBackupEnabled", "1");
            }

            // Each last-status choice is sent as a fixed set of status ids. Running sends a single
            // integer, while the other two send comma-separated strings. Any other value adds no
            // statusIds key.
            if (databaseBackupItemRequest.LastBackupStatusType == LastBackupStatusType.Running)
            {
                queryParams.Add("statusIds", 7);
            }
            else if (databaseBackupItemRequest.LastBackupStatusType == LastBackupStatusType.Failed)
            {
                queryParams.Add("statusIds", "8,6,10,11,3,5");
            }
            else if (databaseBackupItemRequest.LastBackupStatusType == LastBackupStatusType.Successful)
            {
                queryParams.Add("statusIds", "2,13,15,14,1,9");
            }

            // The data wrapper is turned off, so the whole envelope, holding both the items and
            // the pagination meta, is deserialized and then mapped into a PaginationResponse.
            var paginatedApiResp = await ApiClient.GetAsync<ApiResponse<IEnumerable<DatabaseBackupItemInfo>, PaginationMeta>>("db-backup/items", queryParams, _cancellationTokenSource.Token,
                options =>
                {
                    options.UseDataWrapper = false;
                });

            return Context.Mapper.Map<PaginationResponse<DatabaseBackupItemInfo>>(paginatedApiResp);
        }

        public async Task<DatabaseBackupItemInfo> GetDatabaseBackupItemAsync(long cloudId)
        {
            return await ApiClient.GetAsync<DatabaseBackupItemInfo>($"db-backup/items/{cloudId}", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Fetches one history record by its cloud id. DeleteDatabaseBackupItemHistoryAsync uses
        /// this as its existence check.
        /// </summary>
        public async Task<DatabaseBackupItemHistoryInfo> GetDatabaseBackupItemHistoryAsync(long databaseBackupItemHistoryCloudId)
        {
            return await ApiClient.GetAsync<DatabaseBackupItemHistoryInfo>($"histories/{databaseBackupItemHistoryCloudId}", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
        }
        
        public async Task<IEnumerable<DatabaseBackupItemHistoryInfo>> GetDatabaseBackupItemsHistoryAsync()
        {
            return await ApiClient.GetAsync<IEnumerable<DatabaseBackupItemHistoryInfo>>($"histories", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Downloads the complete history list and filters it on the client by
        /// DatabaseBackupItemId. Every call therefore transfers all histories, not just those of
        /// one item.
        /// </summary>
        public async Task<IEnumerable<DatabaseBackupItemHistoryInfo>> GetDatabaseBackupItemsHistoryAsync(long databaseBackupItemCloudId)
        {
            return (await GetDatabaseBackupItemsHistoryAsync()).Where(dbbih => dbbih.DatabaseBackupItemId == databaseBackupItemCloudId);
        }

        /// <summary>
        /// Maps and POSTs the task base directly, without the executor wrapper that
        /// UpdateTaskBaseAsync uses.
        /// </summary>
        public async Task<TaskBaseInfo> CreateTaskBaseAsync(TaskBase taskBase)
        {
            var taskBaseRequest = _mapper.Map<TaskBaseRequestInfo>(taskBase);
            
            return await ApiClient.PostAsync<TaskBaseInfo, TaskBaseRequestInfo>("schedules/tasks", _emptyQueryParametersCollection, taskBaseRequest, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// The PUT target id comes from the mapped request, while the log text uses the domain Id
        /// and CloudId.
        /// </summary>
        public async Task<TaskBaseInfo> UpdateTaskBaseAsync(TaskBase taskBase)
        {
            var taskBaseRequest = _mapper.Map<TaskBaseRequestInfo>(taskBase);

            // The executor logs failures at Warning level and passes exceptions to
            // HandleUploadExceptionAsync. A result counts as successful only when it is non-null.
            // The executor also receives a 15-minute timeout, the value 3 and 5000 ms (five
            // seconds converted through TotalMilliseconds).
            return await Context.ActivityExecutor.TryActivityAsync(async _=>
                           await ApiClient.PutAsync<TaskBaseInfo, TaskBaseRequestInfo>($"schedules/tasks/{taskBaseRequest.Id}",
                           _emptyQueryParametersCollection, taskBaseRequest, _cancellationTokenSource.Token, options =>
                           {
                               options.HasSecurityCriticalContent = true;
                               options.ExceptionsHandledExternally = true;
                           }),
                       $"Update task base Id:{taskBase.Id}, CloudId: {taskBase.CloudId}", null, null,
                       async exception => await HandleUploadExceptionAsync(exception),
                       async result => await Task.FromResult(result != null),
                       null, TimeSpan.FromMinutes(15), 3u, (uint)TimeSpan.FromSeconds(5).TotalMilliseconds,
                       null, LogLevel.Warning, true, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Creation sends the request with HasSecurityCriticalContent set but without
        /// ExceptionsHandledExternally, and it does not go through the executor.
        /// </summary>
        public async Task<DatabaseBackupTaskInfo> CreateDatabaseBackupTaskAsync(DatabaseBackupTask databaseBackupTask)
        {
            var databaseBackupTaskRequest= _mapper.Map<DatabaseBackupTaskRequestInfo>(databaseBackupTask);

            return await ApiClient.PostAsync<DatabaseBackupTaskInfo, DatabaseBackupTaskRequestInfo>("db-backup/tasks", _emptyQueryParametersCollection, databaseBackupTaskRequest, _cancellationTokenSource.Token, options =>
            {
                options.HasSecurityCriticalContent = true;
            });
        }

        public async Task<DatabaseBackupTaskInfo> UpdateDatabaseBackupTaskAsync(DatabaseBackupTask databaseBackupTask)
        {
            var databaseBackupTaskRequest = _mapper.Map<DatabaseBackupTaskRequestInfo>(databaseBackupTask);
            // The update body always goes out with TaskBaseId null, whatever the mapping produced.
            // The create path keeps the mapped value.
            databaseBackupTaskRequest.TaskBaseId = null;


            // Same executor setup as UpdateTaskBaseAsync, except that 0 is passed where the
            // task-base and item updates pass 3.
            return await Context.ActivityExecutor.TryActivityAsync(async _ =>
                           await ApiClient.PutAsync<DatabaseBackupTaskInfo, DatabaseBackupTaskRequestInfo>($"db-backup/tasks/{databaseBackupTaskRequest.Id}",
                           _emptyQueryParametersCollection, databaseBackupTaskRequest, _cancellationTokenSource.Token, options => {
                               options.HasSecurityCriticalContent = true;
                               options.ExceptionsHandledExternally = true;
                           }),
                       $"Update database backup task Id:{databaseBackupTask.Id}, CloudId: {databaseBackupTask.CloudId}",
                       null, null, async exception => await HandleUploadExceptionAsync(exception),
                       async result => await Task.FromResult(result != null),
                       null, TimeSpan.FromMinutes(15), 0u, (uint)TimeSpan.FromSeconds(5).TotalMilliseconds,
                       null, LogLevel.Warning, true, _cancellationTokenSource.Token);
        }

        public async Task<DatabaseBackupItemInfo> CreateDatabaseBackupItemAsync(DatabaseBackupItem databaseBackupItem)
        {
            var databaseBackupItemRequest = _mapper.Map<DatabaseBackupItemRequestInfo>(databaseBackupItem);

            return await ApiClient.PostAsync<DatabaseBackupItemInfo, DatabaseBackupItemRequestInfo>("db-backup/items", _emptyQueryParametersCollection, databaseBackupItemRequest, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Takes a ready-made update contract, so no mapping happens here. Both the PUT path and
        /// the log text use its Id.
        /// </summary>
        public async Task<DatabaseBackupItemInfo> UpdateDatabaseBackupItemAsync(DatabaseBackupItemUpdateReqInfo databaseBackupItemUpdateRequest)
        {
            return await Context.ActivityExecutor.TryActivityAsync(async _ =>
                           await ApiClient.PutAsync<DatabaseBackupItemInfo, DatabaseBackupItemUpdateReqInfo>($"db-backup/items/{databaseBackupItemUpdateRequest.Id}",
                           _emptyQueryParametersCollection, databaseBackupItemUpdateRequest, _cancellationTokenSource.Token, options =>
                           {
                               options.HasSecurityCriticalContent = true;
                               options.ExceptionsHandledExternally = true;
                           }), $"Update database backup item CloudId: CloudId: {databaseBackupItemUpdateRequest.Id}",
                           null, null, async exception => await HandleUploadExceptionAsync(exception),
                           async result => await Task.FromResult(result != null),
                           null, TimeSpan.FromMinutes(15), 3u, (uint)TimeSpan.FromSeconds(5).TotalMilliseconds,
                           null, LogLevel.Warning, true, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Maps the whole collection and sends it in a single POST to the bulk endpoint. The
        /// server's list of created items is returned.
        /// </summary>
        public async Task<IEnumerable<DatabaseBackupItemInfo>> CreateDatabaseBackupItemsAsync(IEnumerable<DatabaseBackupItem> databaseBackupItems)
        {
            var databaseBackupItemsReqInfos = _mapper.Map<IEnumerable<DatabaseBackupItemRequestInfo>>(databaseBackupItems);

            return await ApiClient.PostAsync<IEnumerable<DatabaseBackupItemInfo>, IEnumerable<DatabaseBackupItemRequestInfo>>("db-backup/items/bulk", _emptyQueryParametersCollection, databaseBackupItemsReqInfos, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Bulk update maps the domain items to update contracts and sends one PUT, without the
        /// retrying executor used by the single-item update.
        /// </summary>
        public async Task<IEnumerable<DatabaseBackupItemInfo>> UpdateDatabaseBackupItemsAsync(IEnumerable<DatabaseBackupItem> databaseBackupItems)
        {
            var databaseBackupItemsReqInfos = _mapper.Map<IEnumerable<DatabaseBackupItemUpdateReqInfo>>(databaseBackupItems);

            return await ApiClient.PutAsync<IEnumerable<DatabaseBackupItemInfo>, IEnumerable<DatabaseBackupItemUpdateReqInfo>>("db-backup/items/bulkUpdate", _emptyQueryParametersCollection, databaseBackupItemsReqInfos, _cancellationTokenSource.Token);
        }
        
        /// <summary>
        /// Resets every item of one backup task in a single PUT: the last error message is cleared
        /// and the status type id is set to 2.
        /// </summary>
        public async Task<bool> PrepareDatabaseBackupItemsAsync(long dbBackupTaskCloudId)
        {

            var prepareDbItems = new DatabaseBackupItemsUpdateRequest { LastErrorMessage = string.Empty, StatusTypeId = 2 };

            var apiRespInfo = await ApiClient.PutAsync<ApiResponseInfo, DatabaseBackupItemsUpdateRequest>($"db-backup/tasks/{dbBackupTaskCloudId}/items", _emptyQueryParametersCollection, prepareDbItems, _cancellationTokenSource.Token);
            
            // The call counts as successful only when the response message exactly equals "update
            // success" (ordinal, case-sensitive). A null response, a blank message or any other
            // text returns false.
            if (apiRespInfo == null || string.IsNullOrWhiteSpace(apiRespInfo.Message) || !apiRespInfo.Message.Equals("update success"))
            {
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Maps the domain history into its request contract and POSTs it. The created history info
        /// comes back from the service.
        /// </summary>
        public async Task<DatabaseBackupItemHistoryInfo> CreateDatabaseBackupItemHistoryAsync(DbBackupHistory dbBackupHistory)
        {
            var databaseBackupItemHistoryRequestInfo = _mapper.Map<DatabaseBackupItemHistoryRequestInfo>(dbBackupHistory);

            return await ApiClient.PostAsync<DatabaseBackupItemHistoryInfo, DatabaseBackupItemHistoryRequestInfo>("histories", _emptyQueryParametersCollection, databaseBackupItemHistoryRequestInfo, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Looks the record up first and sends the DELETE only when the lookup is non-null. It
        /// returns true either way, so a record that is already missing also reports true.
        /// </summary>
        public async Task<bool> DeleteDatabaseBackupItemHistoryAsync(long databaseBackupItemHistoryCloudId)
        {
            if (await GetDatabaseBackupItemHistoryAsync(databaseBackupItemHistoryCloudId) != null)
            {
                await ApiClient.DeleteAsync($"histories/{databaseBackupItemHistoryCloudId}", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
            }

            return true;
        }

        /// <summary>
        /// Same check-then-delete pattern as history deletion: a GET by cloud id, a DELETE only if
        /// found, and always true.
        /// </summary>
        public async Task<bool> DeleteDatabaseBackupItemAsync(long databaseBackupItemCloudId)
        {
            if (await GetDatabaseBackupItemAsync(databaseBackupItemCloudId) != null)
            {
                await ApiClient.DeleteAsync($"db-backup/items/{databaseBackupItemCloudId}", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
            }

            return true;
        }

        /// <summary>
        /// Same check-then-delete pattern for backup tasks. No cascade to the task's items happens
        /// here.
        /// </summary>
        public async Task<bool> DeleteDatabaseBackupTaskAsync(long databaseBackupTaskCloudId)
        {
            if (await GetDatabaseBackupTaskAsync(databaseBackupTaskCloudId) != null)
            {
                await ApiClient.DeleteAsync($"db-backup/tasks/{databaseBackupTaskCloudId}", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
            }

            return true;
        }
        /// <summary>
        /// Same check-then-delete pattern for schedule task bases.
        /// </summary>
        public async Task<bool> DeleteTaskBaseAsync(long taskBaseCloudId)
        {
            if (await GetTaskBaseAsync(taskBaseCloudId) != null)
            {
                await ApiClient.DeleteAsync($"schedules/tasks/{taskBaseCloudId}", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
            }

            return true;
        }

        /// <summary>
        /// Sends the DELETE to the task base's bulk endpoint without any existence check. It
        /// returns true once the call completes.
        /// </summary>
        public async Task<bool> DeleteBulkTaskAsync(long taskBaseCloudId)
        {
            await ApiClient.DeleteAsync($"schedules/tasks/{taskBaseCloudId}/bulk", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
            
            return true;
        }

        /// <summary>
        /// Maps the create request and POSTs it to "versions/", with
        /// ConfigureApiRequestDefaultOptions as the options callback.
        /// </summary>
        public async Task<FileVersionInfo> CreateSqlFileVersionAsync(Interoperability.Domains.DataAccess.Model.File file,DatabaseBackupFileVersionCreateRequest databaseBackupFileVersionCreateRequest)
        {
            var databaseBackupFileVersionCreateRequestInfo = _mapper.Map<DatabaseBackupFileVersionCreateRequestInfo>(databaseBackupFileVersionCreateRequest);
            return await ApiClient.PostAsync<FileVersionInfo, DatabaseBackupFileVersionCreateRequestInfo>("versions/", _emptyQueryParametersCollection, databaseBackupFileVersionCreateRequestInfo, _cancellationTokenSource.Token, ConfigureApiRequestDefaultOptions);
        }

        /// <summary>
        /// The PUT path uses the Id of the mapped request. No options callback is passed, so
        /// ExceptionsHandledExternally is not set here, unlike on create.
        /// </summary>
        public async Task<FileVersionInfo> UpdateSqlFileVersionAsync(Interoperability.Domains.DataAccess.Model.File file, DatabaseBackupFileVersionCreateRequest databaseBackupFileVersionCreateRequest)
        {
            var databaseBackupFileVersionCreateRequestInfo = _mapper.Map<DatabaseBackupFileVersionCreateRequestInfo>(databaseBackupFileVersionCreateRequest);
            return await ApiClient.PutAsync<FileVersionInfo, DatabaseBackupFileVersionCreateRequestInfo>($"versions/{databaseBackupFileVersionCreateRequestInfo.Id}", _emptyQueryParametersCollection, databaseBackupFileVersionCreateRequestInfo, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// This overload shares its name with the single-id version but targets a different
        /// endpoint. It sends the ids in the DELETE body as an anonymous object whose property is
        /// named ids.
        /// </summary>
        public async Task<bool> DeleteBulkTaskAsync(List<long> ids)
        {
            await ApiClient.DeleteAsync<object>("db-backup/tasks/bulkDelete", _emptyQueryParametersCollection, new { ids }, _cancellationTokenSource.Token);

            return true;
        }
    }
}
