/*
 * Wraps the backup service's "pst" endpoints: listing, reading, creating, updating and deleting
 * email backup files, managing their versions, and requesting upload, download and
 * signature-download operations. Domain File and FileVersion objects are mapped by the injected
 * AutoMapper instance into contract objects before they are sent, while replies come back as
 * FileInfo, FileVersionInfo or operation descriptors. Every request goes through the inherited
 * ApiClient with the shared empty query collection and a token from the same inherited
 * cancellation source.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Autofac;
using AutoMapper;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.EmailBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;

namespace Sytetor.Backup.Desktop.Communication.ApiClients;

public class PstFileApiClient : ApiClientBase, IPstFileApiClient
{
    /// <summary>
    /// Converts domain File and FileVersion objects into the EmailBackupFileInfo and
    /// EmailBackupFileVersionInfo contract shapes before a POST or PUT.
    /// </summary>
    private readonly IMapper _mapper;
    /// <summary>
    /// The base constructor runs first, and only then are BaseAddress and the "pst" service segment
    /// set on the inherited ApiClient, so each method below passes just the path after that
    /// segment.
    /// </summary>
    public PstFileApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient, IMapper mapper) : base(lifetimeScope, apiClient, config => config.FileApiServiceUri)
    {
        _mapper = mapper;
        ApiClient.BaseAddress = Constants.BackupBaseAddress;
        ApiClient.ServiceUri = "pst";
    }

    public async Task<IEnumerable<FileInfo>> GetPstFilesAsync()
    {
        // Targets the "files" collection with no id, returning every file the service lists.
        return await ApiClient.GetAsync<IEnumerable<FileInfo>>($"files", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
    }

    public async Task<FileInfo> GetPstFileAsync(long pstFileCloudId)
    {
        // The cloud id goes straight into the path, so cloud id 12 requests "files/12/".
        return await ApiClient.GetAsync<FileInfo>($"files/{pstFileCloudId}/", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
    }

    public async Task<IEnumerable<FileVersionInfo>> GetPstFileVersionsAsync(long emailBackupFileCloudId)
    {
        return await ApiClient.GetAsync<IEnumerable<FileVersionInfo>>($"files/{emailBackupFileCloudId}/versions/", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
    }

    public async Task<FileInfo> CreatePstFileAsync(File emailBackupFile)
    {
        // The domain File is not posted directly; only its mapped contract form is sent.
        var emailBackupFileInfo = _mapper.Map<EmailBackupFileInfo>(emailBackupFile);
        return await ApiClient.PostAsync<FileInfo, EmailBackupFileInfo>($"files", _emptyQueryParametersCollection, emailBackupFileInfo, _cancellationTokenSource.Token);
    }

    public async Task<FileInfo> UpdatePstFileAsync(File emailBackupFile)
    {
        var emailBackupFileInfo = _mapper.Map<EmailBackupFileInfo>(emailBackupFile);
        // No id appears in the path, so anything that identifies the file has to travel in the
        // mapped body.
        return await ApiClient.PutAsync<FileInfo, EmailBackupFileInfo>($"files", _emptyQueryParametersCollection, emailBackupFileInfo, _cancellationTokenSource.Token);
    }

    public async Task<bool> DeletePstFileAsync(long emailBackupFileCloudId)
    {
        await ApiClient.DeleteAsync($"files/{emailBackupFileCloudId}/", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
        // Returns true whenever DeleteAsync completes without throwing; this method has no path
        // that returns false.
        return true;
    }


    public async Task<FileVersionInfo> CreatePstFileVersionAsync(FileVersion emailBackupFileVersion)
    {
        var emailBackupFileVersionInfo = _mapper.Map<EmailBackupFileVersionInfo>(emailBackupFileVersion);
        return await ApiClient.PostAsync<FileVersionInfo, EmailBackupFileVersionInfo>($"versions", _emptyQueryParametersCollection, emailBackupFileVersionInfo, _cancellationTokenSource.Token);
    }
    public async Task<FileVersionInfo> UpdatePstFileVersionAsync(FileVersion emailBackupFileVersion)
    {
        var emailBackupFileVersionInfo = _mapper.Map<EmailBackupFileVersionInfo>(emailBackupFileVersion);

        // FileId is cleared after mapping so the PUT body carries no file link, and the version is
        // addressed only by its Id in the path; a version with Id 42 goes to "versions/42".
        emailBackupFileVersionInfo.FileId = null;

        return await ApiClient.PutAsync<FileVersionInfo, EmailBackupFileVersionInfo>($"versions/{emailBackupFileVersionInfo.Id}", _emptyQueryParametersCollection, emailBackupFileVersionInfo, _cancellationTokenSource.Token);
    }

    public async Task<FileDownloadInfo> DownloadPstFileAsync(long emailBackupFileCloudId, long versionId)
    {
        // An empty FileDownloadInfo is posted as the body; the ids travel only in the path, so
        // cloud id 7 and version 3 give "files/download/7/3".
        var info = new FileDownloadInfo();
        return await ApiClient.PostAsync<FileDownloadInfo>($"files/download/{emailBackupFileCloudId}/{versionId}", _emptyQueryParametersCollection, info, _cancellationTokenSource.Token);
    }
    public async Task<FileDownloadInfo> DownloadPstFileAsync(long emailBackupFileCloudId)
    {
        // Without a version id the path stops after the file id, e.g. "files/download/7".
        var info = new FileDownloadInfo();
        return await ApiClient.PostAsync<FileDownloadInfo>($"files/download/{emailBackupFileCloudId}", _emptyQueryParametersCollection, info, _cancellationTokenSource.Token);
    }

    public async Task<FileOperationInfo> UploadPstFileAsync(long emailBackupFileCloudId)
    {
        // The upload request also posts an empty body, and the reply describes the operation.
        var info = new FileOperationInfo();
        return await ApiClient.PostAsync<FileOperationInfo>($"files/upload/{emailBackupFileCloudId}/", _emptyQueryParametersCollection, info, _cancellationTokenSource.Token);
    }

    public async Task<FileOperationInfo> DownloadPstFileSignatureAsync(long pstFileCloudId)
    {
        var info = new FileOperationInfo();
        // The signature flag is written into the path string itself instead of the query
        // collection, which stays empty.
        return await ApiClient.PostAsync<FileOperationInfo>($"files/download/{pstFileCloudId}?signature=true", _emptyQueryParametersCollection, info, _cancellationTokenSource.Token);
    }
    public async Task<FileOperationInfo> DownloadPstFileSignatureAsync(long pstFileCloudId, long versionNumber)
    {
        var info = new FileOperationInfo();
        return await ApiClient.PostAsync<FileOperationInfo>($"files/download/{pstFileCloudId}/{versionNumber}?signature=true", _emptyQueryParametersCollection, info, _cancellationTokenSource.Token);
    }
}
