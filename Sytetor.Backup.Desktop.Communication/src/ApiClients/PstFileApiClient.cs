/*
 * Wraps the backup service's PST endpoints: listing, creating, updating and deleting PST file
 * records and their versions, requesting download, upload and signature operations, and managing
 * email backup schedule items. Each method builds a relative route and, where needed, maps a
 * domain model to a request contract with AutoMapper. It then hands the request to ApiClient with
 * an empty query collection and the token from the base class's cancellation source. The
 * constructor points the injected client at the backup base address with the "pst" service path.
 * No method catches errors; whatever the client raises reaches the caller.
 */
using Autofac;
using AutoMapper;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.EmailBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.Communication.ApiClients;
public class PstFileApiClient : ApiClientBase, IPstFileApiClient
{
	private readonly IMapper _mapper;

	/// <summary>
	/// The base class receives the client with a selector that picks FileApiServiceUri from the
	/// communication configuration; the base address and service path are then assigned on the same
	/// client after the base constructor has run.
	/// </summary>
	public PstFileApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient, IMapper mapper) : base(lifetimeScope, apiClient, config => config.FileApiServiceUri)
	{
		_mapper = mapper;
		apiClient.BaseAddress = Constants.BackupBaseAddress;
		apiClient.ServiceUri = "pst";
    }

    public async Task<IEnumerable<EmailBackupFileInfo>> GetPstFilesAsync()
        => await ApiClient.GetAsync<IEnumerable<EmailBackupFileInfo>>("files", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
    public async Task<EmailBackupFileInfo> GetPstFileAsync(long pstFileCloudId)
        => await ApiClient.GetAsync<EmailBackupFileInfo>($"files/{pstFileCloudId}/", _emptyQueryParametersCollection, _cancellationTokenSource.Token);

    public async Task<IEnumerable<FileVersionInfo>> GetPstFileVersionsAsync(long emailBackupFileCloudId)
        => await ApiClient.GetAsync<IEnumerable<FileVersionInfo>>($"files/{emailBackupFileCloudId}/versions/", _emptyQueryParametersCollection, _cancellationTokenSource.Token);

    public async Task<EmailBackupFileInfo> CreatePstFileAsync(Interoperability.Domains.DataAccess.Model.File emailBackupFile, long scheduleItemId)
    {
        // Maps the local file record to the request contract, then stamps the caller's schedule
        // item id onto it, overriding whatever the mapping left there.
        var request = _mapper.Map<EmailBackupFileRequestInfo>(emailBackupFile);
        request.ScheduleItemId = scheduleItemId;

        return await ApiClient.PostAsync<EmailBackupFileInfo, EmailBackupFileRequestInfo>("files", _emptyQueryParametersCollection, request, _cancellationTokenSource.Token);
    }

    public async Task<EmailBackupFileInfo> UpdatePstFileAsync(Interoperability.Domains.DataAccess.Model.File emailBackupFile, long scheduleItemId)
    {
        var request = _mapper.Map<EmailBackupFileRequestInfo>(emailBackupFile);
        request.ScheduleItemId = scheduleItemId;

        // Uses the same mapping as CreatePstFileAsync, but sends a PUT whose route comes from the
        // record's CloudId, e.g. CloudId 42 gives files/42, so the record must already carry its
        // server-side id.
        return await ApiClient.PutAsync<EmailBackupFileInfo, EmailBackupFileRequestInfo>($"files/{emailBackupFile.CloudId}", _emptyQueryParametersCollection, request, _cancellationTokenSource.Token);
    }

    public async Task<bool> DeletePstFileAsync(long emailBackupFileCloudId)
    {
        await ApiClient.DeleteAsync($"files/{emailBackupFileCloudId}/", _emptyQueryParametersCollection, _cancellationTokenSource.Token);

        // The result is true whenever DeleteAsync completes without throwing; no response content
        // is read.
        return true;
    }

    public async Task<FileVersionInfo> CreatePstFileVersionAsync(FileVersion emailBackupFileVersion)
    {
        var request = _mapper.Map<EmailBackupFileVersionInfo>(emailBackupFileVersion);
        return await ApiClient.PostAsync<FileVersionInfo, EmailBackupFileVersionInfo>("versions", _emptyQueryParametersCollection, request, _cancellationTokenSource.Token);
    }

    public async Task<FileVersionInfo> UpdatePstFileVersionAsync(FileVersion emailBackupFileVersion)
    {
        var request = _mapper.Map<EmailBackupFileVersionInfo>(emailBackupFileVersion);
        // The route takes the version's Id from the mapped request, and FileId is reset to its
        // default before the PUT, so the update body does not carry the owning file's id.
        request.FileId = default;
        return await ApiClient.PutAsync<FileVersionInfo, EmailBackupFileVersionInfo>($"versions/{request.Id}", _emptyQueryParametersCollection, request, _cancellationTokenSource.Token);
    }

    public async Task<FileDownloadInfo> DownloadPstFileAsync(long emailBackupFileCloudId, long versionId)
    {
        FileDownloadInfo fileDownloadInfo = new();
        // The download is requested as a POST with an empty FileDownloadInfo as body. With file 42
        // and version 7 the route is files/download/42/7; the overload below omits the version
        // segment.
        return await ApiClient.PostAsync<FileDownloadInfo>($"files/download/{emailBackupFileCloudId}/{versionId}", _emptyQueryParametersCollection, fileDownloadInfo, _cancellationTokenSource.Token);
    }
    public async Task<FileDownloadInfo> DownloadPstFileAsync(long emailBackupFileCloudId)
    {
        FileDownloadInfo fileDownloadInfo = new();
        return await ApiClient.PostAsync<FileDownloadInfo>($"files/download/{emailBackupFileCloudId}", _emptyQueryParametersCollection, fileDownloadInfo, _cancellationTokenSource.Token);
    }

    public async Task<FileOperationInfo> UploadPstFileAsync(long emailBackupFileCloudId)
    {
        FileOperationInfo fileUploadInfo = new();
        return await ApiClient.PostAsync<FileOperationInfo>($"files/upload/{emailBackupFileCloudId}/", _emptyQueryParametersCollection, fileUploadInfo, _cancellationTokenSource.Token);
    }
    
    public async Task<FileOperationInfo> DownloadPstFileSignatureAsync(long pstFileCloudId)
    {
        FileOperationInfo fileDownloadInfo = new();
        // The signature flag is written straight into the route string rather than the query
        // parameter collection, e.g. files/download/42?signature=true; the overload below puts the
        // version number between id and flag.
        return await ApiClient.PostAsync<FileOperationInfo>($"files/download/{pstFileCloudId}?signature=true", _emptyQueryParametersCollection, fileDownloadInfo, _cancellationTokenSource.Token);
    }

    public async Task<FileOperationInfo> DownloadPstFileSignatureAsync(long pstFileCloudId, long versionNumber)
    {
        FileOperationInfo fileDownloadInfo = new();
        return await ApiClient.PostAsync<FileOperationInfo>($"files/download/{pstFileCloudId}/{versionNumber}?signature=true", _emptyQueryParametersCollection, fileDownloadInfo, _cancellationTokenSource.Token);
    }

    public async Task<IEnumerable<EmailBackupScheduleItemInfo>> GetPstScheduleItemsAsync()
        => await ApiClient.GetAsync<IEnumerable<EmailBackupScheduleItemInfo>>("schedule-items", _emptyQueryParametersCollection, _cancellationTokenSource.Token);

    public async Task<EmailBackupScheduleItemInfo> GetPstScheduleItemAsync(long scheduleItemId)
        => await ApiClient.GetAsync<EmailBackupScheduleItemInfo>($"schedule-items/{scheduleItemId}/", _emptyQueryParametersCollection, _cancellationTokenSource.Token);

    public async Task<EmailBackupScheduleItemInfo> CreatePstScheduleItemAsync(EmailBackupScheduleItemInfo scheduleItemInfo) => await ApiClient.PostAsync<EmailBackupScheduleItemInfo>("schedule-items", _emptyQueryParametersCollection, scheduleItemInfo, _cancellationTokenSource.Token);

    public async Task<EmailBackupScheduleItemInfo> UpdatePstScheduleItemAsync (EmailBackupScheduleItemInfo scheduleItemInfo)
    {
        // Converts the schedule item to the request contract by a JSON round trip rather than
        // AutoMapper, so values carry over through their serialized form and anything the request
        // type cannot read is dropped.
        var requestInfo = scheduleItemInfo.JsonSerialize().JsonDeserialize<EmailBackupScheduleItemRequestInfo>();
        return await ApiClient.PutAsync<EmailBackupScheduleItemInfo, EmailBackupScheduleItemRequestInfo>($"schedule-items/{scheduleItemInfo.Id}", _emptyQueryParametersCollection,
            requestInfo, _cancellationTokenSource.Token);
    }

    public async Task<bool> CompleteScheduleAsync()
    {
        var response = await ApiClient.PutAsync<dynamic, string> ("schedule/complete", _emptyQueryParametersCollection, string.Empty, _cancellationTokenSource.Token);
        // The PUT body is an empty string and the reply is read dynamically; a null response or a
        // null Success both give false, while a reply whose Success is true gives true.
        return ((bool?)response?.Success) ?? false;
    }
}
