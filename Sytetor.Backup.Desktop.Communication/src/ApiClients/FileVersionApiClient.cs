/*
 * Sends file version operations for a backup file to a remote versions service: create, update and
 * restore. Each public method passes its request body to the base class's
 * ExecuteCloudActivityAsync, tagged with the file and a CloudActivityMonitoredFile activity. When
 * another activity is already running for that file, the base class settles the clash through
 * PrioritizeConcurrentActivities. Request bodies come from AutoMapper, which maps a FileVersion to
 * a FileVersionRequest.
 */
using Autofac;
using AutoMapper;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Communication.ApiClients
{
    public class FileVersionApiClient : ApiClientBase<FileSyncContext, Interoperability.Domains.DataAccess.Model.File, CloudActivityMonitoredFile>, IFileVersionApiClient
    {
        /// <summary>
        /// Maps FileVersion to FileVersionRequest in the create and update calls.
        /// </summary>
        private readonly IMapper _mapper;

        public FileVersionApiClient(
            ILifetimeScope lifetimeScope,
            IApiClient apiClient,
            IMapper mapper)
            : base(lifetimeScope, apiClient, config => config.VersionApiServiceUri)
        {
            _mapper = mapper;
            // These two assignments change the injected client instance itself, so every request
            // it sends afterwards targets the backup base address and the "versions" segment.
            apiClient.BaseAddress = Constants.BackupBaseAddress;
            apiClient.ServiceUri = "versions";
        }

        /// <summary>
        /// Shared option setup for the restore call; it asks the API client to leave exception
        /// handling to the caller.
        /// </summary>
        private void ConfigureApiRequestDefaultOptions(ApiRequestOptions options)
        {
            options.ExceptionsHandledExternally = true;
        }


        #region Override Methods

        /// <summary>
        /// The base class calls this with the context of the activity already running for the file
        /// and the activity now requested; the context decides which one wins.
        /// </summary>
        protected override ApiCallPrioritizationResult PrioritizeConcurrentActivities(
            FileSyncContext current,
            CloudActivityMonitoredFile requested)
        {
            return current.PrioritizeAgainst(requested);
        }

        #endregion

        public async Task<FileVersionInfo> CreateFileVersionAsync(
            Interoperability.Domains.DataAccess.Model.File file,
            Interoperability.Domains.FileSystem.Model.FileVersion fileVersion)
        {
            return await ExecuteCloudActivityAsync(file,
                CloudActivityMonitoredFile.CreateVersion,
                async ct =>
                {
                    // The file reference is kept here, unlike in UpdateFileVersionAsync, because
                    // the path names no file or version.
                    var fileVersionRequest = _mapper.Map<Interoperability.Domains.FileSystem.Model.FileVersionRequest>(fileVersion);

                    // The empty relative path posts to the service URI itself, so the new version
                    // is described only by the request body.
                    var response = await ApiClient.PostAsync<FileVersionInfo, Interoperability.Domains.FileSystem.Model.FileVersionRequest>("",
                        _emptyQueryParametersCollection,
                        fileVersionRequest,
                        _cancellationTokenSource.Token,
                        options =>
                        {
                            // Lets the caller receive a deserialized FileVersionInfo even when the
                            // service answers with a failure status.
                            options.AllowDataFromFailedResponses = true;
                            options.ExceptionsHandledExternally = true;
                        });

                    return response;
                });
        }

        public async Task<FileVersionInfo> UpdateFileVersionAsync(
            Interoperability.Domains.DataAccess.Model.File file,
            Interoperability.Domains.FileSystem.Model.FileVersion fileVersion)
        {
            return await ExecuteCloudActivityAsync(file,
                            CloudActivityMonitoredFile.UpdateVersion,
                            async ct =>
                            {
                                var fileVersionRequest = _mapper.Map<Interoperability.Domains.FileSystem.Model.FileVersionRequest>(fileVersion);
                                // The target version is named in the path instead; for a version
                                // with Id 42 the request is PUT "42", and its body carries no file
                                // reference.
                                fileVersionRequest.FileId = null;

                                var response = await ApiClient.PutAsync<FileVersionInfo, Interoperability.Domains.FileSystem.Model.FileVersionRequest>($"{fileVersion.Id}",
                                    _emptyQueryParametersCollection,
                                    fileVersionRequest,
                                    _cancellationTokenSource.Token,
                                    options =>
                                    {
                                        options.ExceptionsHandledExternally = true;
                                    });

                                return response;
                            });
        }
        
        public Task<bool> DeleteFileVersionAsync(
            Interoperability.Domains.DataAccess.Model.File file,
            Interoperability.Domains.FileSystem.Model.FileVersion fileVersion)
        {
            return ExecuteCloudActivityAsync(file,
                CloudActivityMonitoredFile.Delete,
                async ct =>
                { 
                    return true;
                });
        }


        public async Task<bool> RestoreFileVersionAsync(
            Interoperability.Domains.DataAccess.Model.File file,
            long fileVersionId)
        {
            return await ExecuteCloudActivityAsync(file,
                                CloudActivityMonitoredFile.RestoreVersion,
                                async ct =>
                                {
                                    // A version with id 7 is restored by sending DELETE
                                    // "7/restore". The method returns true once the awaited call
                                    // finishes.
                                    await ApiClient.DeleteAsync($"{fileVersionId}/restore", _emptyQueryParametersCollection, _cancellationTokenSource.Token, ConfigureApiRequestDefaultOptions);

                                    return true;
                                });
        }
    }
}
