/*
 * Wraps the remote "sql/files" service, which lists, reads, creates, updates and deletes backup
 * files and requests download, upload and signature operations for them. Each method builds a path
 * relative to that service URI from cloud ids and sends it through the shared IApiClient. Each
 * call uses the base class's empty query parameter collection and cancellation token, plus one
 * options callback that marks exceptions as handled externally. Local File and backup item models
 * are translated to and from API contracts through the injected mapper.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Autofac;
using AutoMapper;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;

namespace Sytetor.Backup.Desktop.Communication.ApiClients
{
    /// <summary>
    ///     API Client for Database Backup File operations
    /// </summary>
    public class DatabaseBackupFileApiClient : ApiClientBase, IDatabaseBackupFileApiClient
    {
        /// <summary>
        /// Injected separately and used for every conversion in this class, instead of the base
        /// class's Context mapper.
        /// </summary>
        private readonly IMapper _mapper;

        public DatabaseBackupFileApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient, IMapper mapper)
             : base(
                  lifetimeScope,
                  apiClient,
                  (Expression<Func<CommunicationServiceConfiguration, string>>)(
                      config => config.SqlFileApiServiceUri
                      )
                  )
        {
            _mapper = mapper;
            // Applied after the base constructor has run, so these values are what every request
            // in this class is built on.
            apiClient.BaseAddress = Constants.BackupBaseAddress;
            apiClient.ServiceUri = "sql/files";
        }
        /// <summary>
        /// Passed as the options callback on every request here, so every call in this class shares
        /// the same error-handling mode.
        /// </summary>
        private void ConfigureApiRequestDefaultOptions(ApiRequestOptions options)
        {
            options.ExceptionsHandledExternally = true;
        }

        public async Task<IEnumerable<FileInfo>> GetSqlFilesAsync()
        {
            var result = await ApiClient.GetAsync<IEnumerable<FileInfo>>(
                "",
                _emptyQueryParametersCollection,
                _cancellationTokenSource.Token,
                ConfigureApiRequestDefaultOptions
            );

            // The list is passed through the mapper into the same contract type before it is
            // returned.
            return _mapper.Map<IEnumerable<FileInfo>>(result);
        }

        public async Task<FileInfo> GetSqlFileAsync(long sqlFileCloudId)
        {
            // A trailing slash is kept on id paths: for id 42 the request goes to "42/" under
            // "sql/files".
            var result = await ApiClient.GetAsync<FileInfo>(
                $"{sqlFileCloudId}/",
                _emptyQueryParametersCollection,
                _cancellationTokenSource.Token,
                ConfigureApiRequestDefaultOptions
            );

            return _mapper.Map<FileInfo>(result);
        }

        public async Task<IEnumerable<FileVersionInfo>> GetSqlFileVersionsAsync(long sqlFileCloudId)
        {
            // For id 42 this requests "42/versions/".
            var result = await ApiClient.GetAsync<IEnumerable<FileVersionInfo>>(
                $"{sqlFileCloudId}/versions/",
                _emptyQueryParametersCollection,
                _cancellationTokenSource.Token,
                ConfigureApiRequestDefaultOptions
            );

            return _mapper.Map<IEnumerable<FileVersionInfo>>(result);
        }

        public async Task<FileInfo> CreateSqlFileAsync(File sqlFile, DatabaseBackupItem databaseBackupItem)
        {
            var model = _mapper.Map<DatabaseBackupFileCreateRequestInfo>(sqlFile);
            // The backup item must already carry its CloudId. The server links the new file to the
            // backup item through this value, which the mapping from File does not provide.
            model.BackupItemId = databaseBackupItem.CloudId;

            var result = await ApiClient.PostAsync<FileInfo, DatabaseBackupFileCreateRequestInfo>(
                "",
                _emptyQueryParametersCollection,
                model,
                _cancellationTokenSource.Token,
                ConfigureApiRequestDefaultOptions
            );

            return _mapper.Map<FileInfo>(result);
        }

        public async Task<FileInfo> UpdateSqlFileAsync(File sqlFile)
        {
            // The target path comes from the mapped model's Id, so the mapping from File must fill
            // it. The PUT result is returned without mapping it back.
            var model = _mapper.Map<FileInfo>(sqlFile);

            return await ApiClient.PutAsync<FileInfo>(
                $"{model.Id}/",
                _emptyQueryParametersCollection,
                model,
                _cancellationTokenSource.Token,
                ConfigureApiRequestDefaultOptions
            );
        }

        public async Task<bool> DeleteSqlFileAsync(long sqlFileCloudId)
        {
            await ApiClient.DeleteAsync(
                $"{sqlFileCloudId}/",
                _emptyQueryParametersCollection,
                _cancellationTokenSource.Token,
                ConfigureApiRequestDefaultOptions
            );

            // This method never returns false. It returns true only after DeleteAsync completes,
            // so a failed delete does not produce false.
            return true;
        }

        public async Task<FileDownloadInfo> DownloadSqlFileAsync(long sqlFileCloudId, long versionId)
        {
            var body = new FileDownloadInfo();

            // An empty FileDownloadInfo is posted as the body. For file 42, version 3, the path is
            // "download/42/3", with no trailing slash.
            return await ApiClient.PostAsync<FileDownloadInfo>(
                $"download/{sqlFileCloudId}/{versionId}",
                _emptyQueryParametersCollection,
                body,
                _cancellationTokenSource.Token,
                ConfigureApiRequestDefaultOptions
            );
        }

        public async Task<FileDownloadInfo> DownloadSqlFileAsync(long sqlFileCloudId)
        {
            var body = new FileDownloadInfo();

            // Same as the versioned overload, but without a version segment, e.g. "download/42".
            return await ApiClient.PostAsync<FileDownloadInfo>(
                $"download/{sqlFileCloudId}",
                _emptyQueryParametersCollection,
                body,
                _cancellationTokenSource.Token,
                ConfigureApiRequestDefaultOptions
            );
        }
        
        public async Task<FileOperationInfo> UploadFileAsync(File file)
        {
            var body = new FileOperationInfo();

            // Uses the file's CloudId, so the file must already exist remotely; for CloudId 42 the
            // path is "upload/42/".
            return await ApiClient.PostAsync<FileOperationInfo>(
                $"upload/{file.CloudId}/",
                _emptyQueryParametersCollection,
                body,
                _cancellationTokenSource.Token,
                ConfigureApiRequestDefaultOptions
            );
        }

        public async Task<FileOperationInfo> DownloadSqlFileSignatureAsync(long sqlFileCloudId)
        {
            var body = new FileOperationInfo();

            // The signature flag is written into the path string itself, not into the query
            // parameter collection, which stays empty.
            return await ApiClient.PostAsync<FileOperationInfo>(
                $"download/{sqlFileCloudId}?signature=true",
                _emptyQueryParametersCollection,
                body,
                _cancellationTokenSource.Token,
                ConfigureApiRequestDefaultOptions
            );
        }

        public async Task<FileOperationInfo> DownloadFileSignatureAsync(long sqlFileCloudId, long versionNumber)
        {
            var body = new FileOperationInfo();

            // Built by concatenation rather than interpolation. For file 42 and version 3 it
            // yields "download/42/3?signature=true".
            return await ApiClient.PostAsync<FileOperationInfo>(
                "download/" + sqlFileCloudId + "/" + versionNumber + "?signature=true",
                _emptyQueryParametersCollection,
                body,
                _cancellationTokenSource.Token,
                ConfigureApiRequestDefaultOptions
            );
        }
    }
}
