/*
 * Wraps the backup service's file endpoints so the desktop client can list, read, create, update,
 * move, restore, delete, upload and download files in the cloud. Most calls run inside
 * ExecuteCloudActivityAsync with the local File and an activity kind, and
 * PrioritizeConcurrentActivities settles how that request ranks against activity already running
 * for the file, using the file's FileSyncContext. Listing, downloads and signature requests skip
 * that step and call the API client directly. Every request goes through
 * ConfigureApiRequestDefaultOptions, directly or via the move configurer. Paths are built relative
 * to the base address and "files" service URI set in the constructor.
 */
using AutoMapper;
using Autofac;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;

namespace Sytetor.Backup.Desktop.Communication.ApiClients;

public class FileApiClient : ApiClientBase<FileSyncContext, File, CloudActivityMonitoredFile>, IFileApiClient
{
    private readonly IMapper _mapper;

    public FileApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient, IMapper mapper) 
        : base(lifetimeScope, apiClient, config => config.FileApiServiceUri)
    {
        _mapper = mapper;
        // The base address and service URI are written onto the injected client itself, so every
        // relative resource below resolves against them.
        apiClient.BaseAddress = Constants.BackupBaseAddress;
        apiClient.ServiceUri = "files";
    }

    /// <summary>
    /// Every request in this class uses this configurer, either directly or through
    /// MoveFileAsync's, so each one has ExceptionsHandledExternally set to true.
    /// </summary>
    private void ConfigureApiRequestDefaultOptions(ApiRequestOptions options)
    {
        options.ExceptionsHandledExternally = true;
    }

    /// <summary>
    /// Called by the base class when a new request arrives for a file that already has cloud
    /// activity; the current FileSyncContext decides the outcome.
    /// </summary>
    protected override ApiCallPrioritizationResult PrioritizeConcurrentActivities(FileSyncContext current, CloudActivityMonitoredFile requested)
    {
        return current.PrioritizeAgainst(requested);
    }

    public async Task<IEnumerable<File>> GetFilesAsync()
    {
        // An empty resource targets the service root, so this lists all files; the result is then
        // mapped from FileInfo contracts to data-access File entities.
        var files = await ApiClient.GetAsync<IEnumerable<FileInfo>>(
            string.Empty,
            _emptyQueryParametersCollection,
            _cancellationTokenSource.Token,
            ConfigureApiRequestDefaultOptions);
        return _mapper.Map<IEnumerable<File>>(files);
    }

    public async Task<FileInfo> GetFileAsync(File file, long fileCloudId)
    {
        return await ExecuteCloudActivityAsync(file, CloudActivityMonitoredFile.Read, async ct =>
        {
            var fileData = await ApiClient.GetAsync<FileInfo>(
                $"{fileCloudId}/",
                _emptyQueryParametersCollection,
                _cancellationTokenSource.Token,
                ConfigureApiRequestDefaultOptions);

            return fileData;
        });
    }
    
    public async Task<IEnumerable<FileVersionInfo>> GetFileVersionsAsync(File file, long fileCloudId)
    {
        return await ExecuteCloudActivityAsync(file, CloudActivityMonitoredFile.Read, async ct =>
        {
            var fileData = await ApiClient.GetAsync<IEnumerable<FileVersionInfo>>(
                $"{fileCloudId}/versions/",
                _emptyQueryParametersCollection,
                _cancellationTokenSource.Token,
                ConfigureApiRequestDefaultOptions);

            return fileData;
        });
    }

    public async Task<FileInfo> CreateFileAsync(File file)
    {
        return await ExecuteCloudActivityAsync(file, CloudActivityMonitoredFile.Create, async ct =>
        {
            var fileInfo = _mapper.Map<FileInfo>(file);
            // With no parent, the folder id is sent as -1.
            fileInfo.FolderId = file.Parent?.CloudId ?? -1;
            // Set after mapping, so it overrides whatever the mapper put in RealLength.
            fileInfo.RealLength = file.Length;
            return await ApiClient.PostAsync<FileInfo>(
                string.Empty,
                _emptyQueryParametersCollection,
                fileInfo,
                _cancellationTokenSource.Token,
                ConfigureApiRequestDefaultOptions);
        });
    }

    public async Task<FileInfo> UpdateFileAsync(File file)
    {
        return await ExecuteCloudActivityAsync(file, CloudActivityMonitoredFile.Update, async ct =>
        {
            var fileInfo = _mapper.Map<FileInfo>(file);
            // Unlike CreateFileAsync, a missing parent keeps the folder id produced by the mapper
            // instead of using -1.
            fileInfo.FolderId = file.Parent?.CloudId ?? fileInfo.FolderId;
            // The PUT target is the id from the mapped contract, not a separate cloud id
            // parameter.
            return await ApiClient.PutAsync<FileInfo>(
                $"{fileInfo.Id}",
                _emptyQueryParametersCollection,
                fileInfo,
                _cancellationTokenSource.Token,
                ConfigureApiRequestDefaultOptions);
        });
    }

    public async Task<FileInfo> MoveFileAsync(File file, long fileCloudId, long folderCloudId, bool activateFile)
    {
        return await ExecuteCloudActivityAsync(file, CloudActivityMonitoredFile.Move, async ct =>
        {
            var resource = $"{fileCloudId}/move/{folderCloudId}";

            // Local function, so it can capture resource and keep the default options while also
            // pinning an exact request URI.
            void ExactUriConfigurer(ApiRequestOptions options)
            {
                ConfigureApiRequestDefaultOptions(options);

                // Swaps "/v1/" for "/v2/" in the base address, then joins base, service URI and
                // resource with single slashes. For example, a base ending "/v1/", service "files"
                // and resource "42/move/7" give ".../v2/files/42/move/7", with trailing slashes
                // and spaces trimmed at each join and at the end.
                var exactUri = $"{ApiClient.BaseAddress.Replace("/v1/", "/v2/").TrimEnd(' ', '/')}/{ApiClient.ServiceUri.Trim(' ', '/')}/{resource.TrimStart(' ', '/')}".TrimEnd(' ', '/');
                options.SetExactRequestUri(exactUri);
            }

            FileInfo result;

            if (activateFile)
            {
                // The exact URI replaces the resource, so string.Empty is passed here; the body
                // carries Activate = true.
                result = await ApiClient.PutAsync<FileInfo, object>(
                    string.Empty,
                    _emptyQueryParametersCollection,
                    new { Activate = true },
                    _cancellationTokenSource.Token,
                    ExactUriConfigurer);
            }
            else
            {
                // Without activation, the same PUT is sent with a null body.
                result = await ApiClient.PutAsync<FileInfo, string>(
                    string.Empty,
                    _emptyQueryParametersCollection,
                    null,
                    _cancellationTokenSource.Token,
                    ExactUriConfigurer);
            }

            // The file is read again after the move, so the caller gets its state as the server
            // returns it after the PUT, not the PUT's own response.
            return await ApiClient.GetAsync<FileInfo>(
                $"{fileCloudId}/",
                _emptyQueryParametersCollection,
                _cancellationTokenSource.Token,
                ConfigureApiRequestDefaultOptions);
        });
    }

    public async Task<bool> RestoreFileAsync(File file, long fileCloudId)
    {
        return await ExecuteCloudActivityAsync(file, CloudActivityMonitoredFile.Restore, async ct =>
        {
            // Restore is requested with an HTTP DELETE on the "restore" sub-resource; true is
            // returned whenever the call completes without throwing.
            await ApiClient.DeleteAsync($"{fileCloudId}/restore",
                _emptyQueryParametersCollection,
                _cancellationTokenSource.Token,
                ConfigureApiRequestDefaultOptions);

            return true;
        });
    }

    public async Task<bool> DeleteFileAsync(File file, long fileCloudId)
    {
        return await ExecuteCloudActivityAsync(file, CloudActivityMonitoredFile.Delete, async ct =>
        {
            await ApiClient.DeleteAsync($"{fileCloudId}",
                _emptyQueryParametersCollection,
                _cancellationTokenSource.Token,
                ConfigureApiRequestDefaultOptions);

            return true;
        });
    }

    public async Task<FileOperationInfo> UploadFileAsync(File file)
    {
        // Posts an empty FileOperationInfo to "upload/{id}/" and returns the operation details the
        // server sends back; the id comes from the mapped contract.
        return await ExecuteCloudActivityAsync(file, CloudActivityMonitoredFile.GetUploadOperation, async ct =>
        {
            var fileInfo = _mapper.Map<FileInfo>(file);
            var fileOperationInfo = new FileOperationInfo();
            return await ApiClient.PostAsync<FileOperationInfo>(
                $"upload/{fileInfo.Id}/",
                _emptyQueryParametersCollection,
                fileOperationInfo,
                _cancellationTokenSource.Token,
                ConfigureApiRequestDefaultOptions);
        });
    }

    /// <summary>
    /// Requests a specific version, addressed by the mapped file id and versionId, without going
    /// through ExecuteCloudActivityAsync.
    /// </summary>
    public async Task<FileDownloadInfo> DownloadFileAsync(File file, long versionId)
    {
        var fileInfo = _mapper.Map<FileInfo>(file);
        var fileDownloadInfo = new FileDownloadInfo();
        return await ApiClient.PostAsync<FileDownloadInfo>(
            $"download/{fileInfo.Id}/{versionId}",
            _emptyQueryParametersCollection,
            fileDownloadInfo,
            _cancellationTokenSource.Token,
            ConfigureApiRequestDefaultOptions);

    }

    /// <summary>
    /// Same as the versioned overload, but with no version segment in the path.
    /// </summary>
    public async Task<FileDownloadInfo> DownloadFileAsync(File file)
    {
        var fileInfo = _mapper.Map<FileInfo>(file);
        var fileDownloadInfo = new FileDownloadInfo();
        return await ApiClient.PostAsync<FileDownloadInfo>(
            $"download/{fileInfo.Id}",
            _emptyQueryParametersCollection,
            fileDownloadInfo,
            _cancellationTokenSource.Token,
            ConfigureApiRequestDefaultOptions);

    }

    public async Task<FileOperationInfo> DownloadFileSignatureAsync(long fileCloudId)
    {
        var fileOperationInfo = new FileOperationInfo();
        // The signature flag is written into the resource string itself; the query parameter
        // collection stays empty.
        return await ApiClient.PostAsync<FileOperationInfo>(
            $"download/{fileCloudId}?signature=true",
            _emptyQueryParametersCollection,
            fileOperationInfo,
            _cancellationTokenSource.Token,
            ConfigureApiRequestDefaultOptions);

    }

    public async Task<FileOperationInfo> DownloadFileSignatureAsync(long fileCloudId, long versionNumber)
    {
        var fileOperationInfo = new FileOperationInfo();
        // Same as the overload above, with the version number added as a path segment before the
        // query string.
        return await ApiClient.PostAsync<FileOperationInfo>(
            $"download/{fileCloudId}/{versionNumber}?signature=true",
            _emptyQueryParametersCollection,
            fileOperationInfo,
            _cancellationTokenSource.Token,
            ConfigureApiRequestDefaultOptions);

    }
}
