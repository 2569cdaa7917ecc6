/*
 * Reports the state of remotely issued management tasks (reset, maintenance, restart, log pull,
 * self-profiling) back to the backup service and moves their data over HTTP. Every method goes
 * through the inherited ApiClient. The reset calls use paths relative to the 'resets' service set
 * in the constructor, while the other calls fix the whole request address with SetExactRequestUri.
 * A maintenance status is written and then read back to confirm it, and result files travel as raw
 * streams with retries off. Log pull and self-profiling uploads first ask the stream client for a
 * presigned address and PUT the content there.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.RemoteManagement;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;

namespace Sytetor.Backup.Desktop.Communication.ApiClients
{
    public class ManagementTaskApiClient : ApiClientBase, IManagementTaskApiClient
    {
        private readonly IMapper _mapper;
        private readonly IStreamApiClient _streamApiClient;

        public ManagementTaskApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient, IMapper mapper, IStreamApiClient streamApiClient)
            : base(lifetimeScope, apiClient, config => config.FileApiServiceUri)
        {
            // Set on the shared client after the base constructor has run. The maintenance and
            // restart methods build their exact addresses from this BaseAddress, so changing it
            // moves all of them.
            apiClient.BaseAddress = Constants.BackupBaseAddress;
            apiClient.ServiceUri = "resets";

            _mapper = mapper;
            _streamApiClient = streamApiClient;
        }

        /// <summary>
        /// Shared option callback for the reset calls. ReportResetTaskFinishAsync calls it first
        /// and then sets its retry count on top.
        /// </summary>
        private void ConfigureApiRequestDefaultOptions(ApiRequestOptions options)
        {
            options.ExceptionsHandledExternally = true;
        }

        public async Task<bool> ReportResetTaskStartAsync(Guid taskId)
        {
            // Posts the task id, as text, both in the path and as the body. The start counts as
            // reported when any non-null string comes back.
            var result = await ApiClient.PostAsync<string>(
                $"{taskId}",
                _emptyQueryParametersCollection,
                taskId.ToString(),
                _cancellationTokenSource.Token,
                ConfigureApiRequestDefaultOptions);

            Logger.LogDebug("Reset task start report result: {ApiResult}", result ?? "NULL");

            return result != null;
        }

        public async Task<bool> ReportResetTaskFinishAsync(Guid taskId)
        {
            // Sends a DELETE for the task with NumberOfRetries set to 3 and returns the success
            // flag that DeleteAsync reports.
            return await ApiClient.DeleteAsync(
                $"{taskId}",
                _emptyQueryParametersCollection,
                _cancellationTokenSource.Token,
                options =>
                {
                    ConfigureApiRequestDefaultOptions(options);
                    options.NumberOfRetries = 3;
                });
        }

        public async Task<MaintenanceTaskStatus> GetMaintenanceTaskStatusAsync(Guid taskId)
        {
            var taskInfo = await ApiClient.GetAsync<ManagementTaskInfo>(
                $"management/maintenance/{taskId}",
                _emptyQueryParametersCollection,
                _cancellationTokenSource.Token,
                options =>
                {
                    options.ExceptionsHandledExternally = true;
                    // The exact address leaves out the 'resets' service path, giving BaseAddress
                    // followed by management/maintenance/{taskId}.
                    options.SetExactRequestUri($"{ApiClient.BaseAddress}management/maintenance/{taskId}");
                });

            return taskInfo.Status;
        }

        public async Task<bool> ReportMaintenanceTaskStatusAsync(Guid taskId, MaintenanceTaskStatus newStatus)
        {
            var taskInfo = new ManagementTaskInfo { Id = taskId, Status = newStatus };

            // The PUT result is ignored; success is judged only by the read-back below.
            await ApiClient.PutAsync(
                $"management/maintenance/{taskId}",
                _emptyQueryParametersCollection,
                taskInfo,
                _cancellationTokenSource.Token,
                options =>
                {
                    options.ExceptionsHandledExternally = true;
                    options.SetExactRequestUri($"{ApiClient.BaseAddress}management/maintenance/{taskId}");
                });

            // Costs a second request. For example, if newStatus is sent but the server still
            // reports the old status, the method returns false; an echo of newStatus returns true.
            var actualState = await GetMaintenanceTaskStatusAsync(taskId);

            return actualState == newStatus;
        }

        public async Task<bool> UploadMaintenanceTaskResultsAsync(Guid taskId, Stream content)
        {
            // Streams the content with no data wrapper, no chunking, no retries and a six-hour
            // timeout. It runs under CancellationToken.None rather than the shared token, so
            // nothing in this class can cancel it.
            var resultText = await ApiClient.UploadStreamAsync(
                $"management/maintenance/{taskId}/upload",
                content,
                false,
                CancellationToken.None,
                options =>
                {
                    options.UseDataWrapper = false;
                    options.ExceptionsHandledExternally = true;
                    options.NumberOfRetries = 0;
                    options.SendContentChunked = false;
                    options.RequestTimeout = TimeSpan.FromHours(6);
                    options.SetExactRequestUri($"{ApiClient.BaseAddress}management/maintenance/{taskId}/upload");
                });

            // Success is a case-sensitive substring test on the response text, so a reply
            // containing 'success' anywhere counts; a null reply gives false.
            return resultText?.Contains("success") ?? false;
        }

        public async Task<bool> DownloadResyncRequestedFseListAsync(
            Guid taskId,
            MaintenanceTaskResyncItemType listType,
            string downloadPath)
        {
            // FileMode.Create makes a new file at downloadPath, or truncates an existing one,
            // before any data arrives. The stream is disposed when the method returns.
            await using (var stream = new FileStream(downloadPath, FileMode.Create, FileAccess.Write))
            {
                // The list type's enum name is lower-cased into the path, and null is passed where
                // the other calls give the empty query collection.
                await ApiClient.DownloadAsync(
                    $"management/maintenance/{taskId}/download/{listType.ToString().ToLower()}",
                    null,
                    stream,
                    false,
                    CancellationToken.None,
                    options =>
                    {
                        options.UseDataWrapper = false;
                        options.ExceptionsHandledExternally = true;
                        options.NumberOfRetries = 0;
                        options.SetExactRequestUri($"{ApiClient.BaseAddress}management/maintenance/{taskId}/download/{listType.ToString().ToLower()}");
                    });

                return File.Exists(downloadPath);
            }
        }

        /// <summary>
        /// Marks the task handled by PUTting an empty body to management/restart/{taskId}. It
        /// returns true once the call comes back without throwing. The service restart, local
        /// workspace pull and self-profiling methods below send this same request.
        /// </summary>
        public async Task<bool> ReportRestartTaskHandlingAsync(Guid taskId)
        {
            await ApiClient.PutAsync(
                $"management/restart/{taskId}",
                _emptyQueryParametersCollection,
                string.Empty,
                _cancellationTokenSource.Token,
                options =>
                {
                    options.ExceptionsHandledExternally = true;
                    options.SetExactRequestUri($"{ApiClient.BaseAddress}management/restart/{taskId}");
                });

            return true;
        }

        public async Task<bool> ReportServiceRestartTaskHandlingAsync(Guid taskId)
        {
            await ApiClient.PutAsync(
                $"management/restart/{taskId}",
                _emptyQueryParametersCollection,
                string.Empty,
                _cancellationTokenSource.Token,
                options =>
                {
                    options.ExceptionsHandledExternally = true;
                    options.SetExactRequestUri($"{ApiClient.BaseAddress}management/restart/{taskId}");
                });

            return true;
        }

        public async Task<bool> ReportLocalWorkspacePullTaskHandlingAsync(Guid taskId)
        {
            await ApiClient.PutAsync(
                $"management/restart/{taskId}",
                _emptyQueryParametersCollection,
                string.Empty,
                _cancellationTokenSource.Token,
                options =>
                {
                    options.ExceptionsHandledExternally = true;
                    options.SetExactRequestUri($"{ApiClient.BaseAddress}management/restart/{taskId}");
                });

            return true;
        }

        public async Task<bool> UploadLogpullTaskResultsAsync(Guid taskId, Stream content, string fileName)
        {
            // Asks the stream client for a presigned address for fileName. The reply can arrive
            // wrapped in double quotes, which are trimmed here.
            var presignedUploadUrl = await _streamApiClient.GetPresignedUplioadUrlAsync(fileName);
            var directUploadUrl = presignedUploadUrl?.TrimStart('"').TrimEnd('"');

            Logger.LogDebug("Presigned upload url for local workspace pull task obtained: {DirectUploadUrl}", directUploadUrl ?? "NULL");

            // The relative path is overridden by the presigned address. The content is PUT there
            // with no request headers, no wrapper, no retries and a six-hour timeout.
            await ApiClient.UploadStreamAsync(
                $"management/maintenance/{taskId}/upload",
                content,
                false,
                CancellationToken.None,
                options =>
                {
                    options.UseDataWrapper = false;
                    options.ExceptionsHandledExternally = true;
                    options.NumberOfRetries = 0;
                    options.SendContentChunked = false;
                    options.RequestTimeout = TimeSpan.FromHours(6);
                    options.SetExactRequestUri(directUploadUrl.Replace("\"", ""));
                    options.HttpMethod = HttpMethod.Put;
                    options.NoRequestHeaders = true;
                });

            // Returns true once the upload call completes without throwing; its response is not
            // inspected.
            return true;
        }

        public async Task<bool> ReportSelfProfilingTaskHandlingAsync(Guid taskId)
        {
            await ApiClient.PutAsync(
                $"management/restart/{taskId}",
                _emptyQueryParametersCollection,
                string.Empty,
                _cancellationTokenSource.Token,
                options =>
                {
                    options.ExceptionsHandledExternally = true;
                    options.SetExactRequestUri($"{ApiClient.BaseAddress}management/restart/{taskId}");
                });

            return true;
        }

        public async Task<bool> UploadSelfProfilingOutputAsync(Guid taskId, Stream content, string fileName)
        {
            // Same flow as UploadLogpullTaskResultsAsync: fetch and unquote a presigned address,
            // then PUT the stream straight to it.
            var presignedUploadUrl = await _streamApiClient.GetPresignedUplioadUrlAsync(fileName);
            var directUploadUrl = presignedUploadUrl?.TrimStart('"').TrimEnd('"');

            Logger.LogDebug("Presigned upload url for self-profiling task obtained: {DirectUploadUrl}", directUploadUrl ?? "NULL");

            await ApiClient.UploadStreamAsync(
                $"management/maintenance/{taskId}/upload",
                content,
                false,
                CancellationToken.None,
                options =>
                {
                    options.UseDataWrapper = false;
                    options.ExceptionsHandledExternally = true;
                    options.NumberOfRetries = 0;
                    options.SendContentChunked = false;
                    options.RequestTimeout = TimeSpan.FromHours(6);
                    options.SetExactRequestUri(directUploadUrl.Replace("\"", ""));
                    options.HttpMethod = HttpMethod.Put;
                    options.NoRequestHeaders = true;
                });

            return true;
        }
    }
}
