/*
 * Calls the backup service's USN SQL file endpoints to register database backup files, read a file
 * and its versions, page through items, request upload, download and metadata operations, and
 * restore, delete or activate a file. Each method builds a relative path, calls the shared
 * ApiClient with the base class's empty query collection, and maps the returned contract with
 * AutoMapper. CreateAsync fills its request from both the file and its DatabaseBackupItem.
 * GetAsync combines the file record with a second call for its versions. VerifyUsnFileAsync
 * changes the client's error handling so that one specific backend error counts as success.
 */
using AutoMapper;
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.UsnFile;
using System.Threading.Tasks;
using System.Collections.Generic;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Policy;
using Newtonsoft.Json;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;

namespace Sytetor.Backup.Desktop.Communication.ApiClients;

public class UsnFileApiClient : ApiClientBase, IUsnFileApiClient
{
    private readonly IMapper _mapper;

    public UsnFileApiClient(
        ILifetimeScope lifetimeScope,
        IApiClient apiClient,
        IMapper mapper)
        : base(lifetimeScope, apiClient, config => config.FileApiServiceUri)
    {
        apiClient.BaseAddress = Constants.BackupBaseAddress;

        apiClient.ServiceUri = "usn/sql/files";

        _mapper = mapper;
    }

    /// <summary>
    /// Builds the create request by mapping the file and linking it to the backup item's cloud id.
    /// It generates a Uuid when the mapping left none and lets a non-empty OriginalPath replace the
    /// mapped path.
    /// </summary>
    public async Task<FileInfo> CreateAsync(File file, DatabaseBackupItem databaseBackupItem)
    {
        var apiContract = _mapper.Map<CreateUsnFileApiContract>(file);
        apiContract.BackupItemId = databaseBackupItem.CloudId;

        if (apiContract.Uuid is null)
        {
            apiContract.Uuid = Guid.NewGuid().ToString();
        }

        if (!string.IsNullOrEmpty(databaseBackupItem.OriginalPath))
        {
            apiContract.Path = databaseBackupItem.OriginalPath;
        }
        if (!string.IsNullOrEmpty(databaseBackupItem.DbName))
        {
            try
            {
                var dbName = databaseBackupItem.DbName;
                // Keeps only the text after the last backslash: for "C:\Data\Sales.mdf"
                // LastIndexOf returns 7, so slicing from 8 gives "Sales.mdf". With no backslash
                // LastIndexOf returns -1, the start becomes 0 and the whole name is used. If
                // anything here throws, Name keeps its mapped value.
                var lastIndex = databaseBackupItem.DbName.LastIndexOf("\\", StringComparison.Ordinal) + 1;
                dbName = dbName[lastIndex..];
                apiContract.Name = dbName;
            }
            catch (Exception)
            {

            }
        }
        var result = await ApiClient.PostAsync<UsnFileApiContract, CreateUsnFileApiContract>(
            string.Empty, _emptyQueryParametersCollection, apiContract);
        return _mapper.Map<FileInfo>(result);
    }

    public async Task<bool> DeleteAsync(long id)
    {
        await ApiClient.DeleteAsync($"{id}", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
        // Returns true once the call completes; no response content is checked.
        return true;
    }

    public async Task<FileInfo> GetAsync(long id)
    {
        var apiContract = await ApiClient.GetAsync<UsnFileApiContract>($"/{id}", _emptyQueryParametersCollection);

        var response = _mapper.Map<FileInfo>(apiContract);
        if (response is not null)
        {
            // Versions come from a separate request. The Where below is deferred, so the status
            // filter runs each time Versions is enumerated.
            response.Versions = await GetFileVersionsAsync(id);
            // Excluding the versions of the file that the backend keep sending...
            if (response.Versions is not null)
            {
                response.Versions = response.Versions.Where(op => op.StatusId != 4);
            }
        }
        return response;
    }

    public async Task<IEnumerable<File>> GetFilesAsync()
    {
        var response = await ApiClient.GetAsync<IEnumerable<FileInfo>>(string.Empty, _emptyQueryParametersCollection, ct: _cancellationTokenSource.Token);
        return _mapper.Map<IEnumerable<File>>(response);
    }

    /// <inheritdoc />
    public Task<IEnumerable<FileVersionInfo>> GetFileVersionsAsync(long id)
    {
        return ApiClient.GetAsync<IEnumerable<FileVersionInfo>>($"{id}/versions/", _emptyQueryParametersCollection,
            ct: _cancellationTokenSource.Token);
    }

    public Task<IEnumerable<FileVersionInfo>> GetFileFullVersionsAsync(long id)
    {
        // Same endpoint as GetFileVersionsAsync, but with native_version_number=0 written into the
        // path, because the query collection passed is empty.
        return ApiClient.GetAsync<IEnumerable<FileVersionInfo>>($"{id}/versions?native_version_number=0", _emptyQueryParametersCollection,
            ct: _cancellationTokenSource.Token);
    }

    public async Task<bool> RestoreAsycn(long id)
    {
        // Restoring is sent as a DELETE to {id}/restore and, like DeleteAsync, returns true once
        // the call completes.
        await ApiClient.DeleteAsync($"{id}/restore", _emptyQueryParametersCollection, ct: _cancellationTokenSource.Token);
        return true;
    }

    public async Task<FileOperationInfo> UploadFileAsync(File file)
    {
        var fileOperationInfo = new FileOperationInfo();
        // The body is a newly constructed FileOperationInfo, and the path ends with a slash after
        // the file's CloudId.
        return await ApiClient.PostAsync<FileOperationInfo>($"upload/{file.CloudId}/", _emptyQueryParametersCollection, fileOperationInfo, _cancellationTokenSource.Token);
    }

    public async Task<FileDownloadOperationInfo> GetMetadataDownloadOperationAsync(File file, string version = "")
    {
        var fileDownloadOperationInfo = new FileDownloadOperationInfo();
        // A version is joined with a leading slash only when one is given: CloudId 42 and version
        // "3" give "download/metadata/42/3", while an empty version gives "download/metadata/42".
        if (!string.IsNullOrEmpty(version))
        {
            version = "/" + version;
        }

        return await ApiClient.PostAsync<FileDownloadOperationInfo>($"download/metadata/{file.CloudId}{version}", _emptyQueryParametersCollection,
             fileDownloadOperationInfo, _cancellationTokenSource.Token);
    }

    /// <inheritdoc />
    public async Task<IEnumerable<UsnFileDownloadOperation>> GetDownloadFileOperationAsync(long cloudId, string version = "")
    {
        // Posts an empty sequence as the body, and appends the version to the path the same way as
        // GetMetadataDownloadOperationAsync.
        var downloadOperation = Enumerable.Empty<UsnFileDownloadOperation>();
        if (!string.IsNullOrEmpty(version))
        {
            version = "/" + version;
        }

        return await ApiClient.PostAsync<IEnumerable<UsnFileDownloadOperation>>($"download/{cloudId}{version}", _emptyQueryParametersCollection,
             downloadOperation, _cancellationTokenSource.Token);
    }

    /// <inheritdoc />
    public async Task<PaginationResponse<UsnSqlFileItem>> GetSqlFileItems(UsnSqlFileFilter filter)
    {
        var result = await ApiClient
            .GetAsync<ApiResponse<IEnumerable<UsnSqlFileItem>, PaginationMeta>>("items", filter.GetQueryString(), ct: _cancellationTokenSource.Token, (options) =>
            {
                // In This Case We Want The ApiClient To Exclude Data Wrapper That It Uses By Default For All Requests
                options.UseDataWrapper = false;
            });

        // The response, read without the data wrapper, is mapped with Context.Mapper rather than
        // the injected _mapper.
        return Context.Mapper.Map<PaginationResponse<UsnSqlFileItem>>(result);
    }

    public async Task<UsnFileVerificationResultInfo?> VerifyUsnFileAsync(File file)
    {
        ApiResponse<UsnFileVerificationResultInfo> response = null!;
        var falsePositiveResponseFromTheBackend = false;
        // Failed responses may still return data, retries are off and the wrapper is skipped. The
        // handler sets the flag only when the error has code 40366 and its message contains "No
        // Waiting Versions To Activate".
        response = await ApiClient.PostAsync<ApiResponse<UsnFileVerificationResultInfo>, object>($"{file.CloudId}/activate",
            _emptyQueryParametersCollection, new(), _cancellationTokenSource.Token, options =>
            {
                options.AllowDataFromFailedResponses = true;
                options.ForbidRetries = true;
                options.UseDataWrapper = false;
                options.ErrorResponseHandler = (errorResponse, nativeResponseContent) =>
                {
                    falsePositiveResponseFromTheBackend = errorResponse.Data.Code == 40366 && errorResponse.Data.Message.Contains("No Waiting Versions To Activate");
                };
            });

        // The flag is set during the awaited call, so it is read here afterwards. When it is set,
        // a new result with Success true is returned; otherwise the response's Data is returned,
        // which may be null.
        return falsePositiveResponseFromTheBackend ? new UsnFileVerificationResultInfo { Success = true } : response?.Data;
    }
}
