/*
 * Wraps the backup service's folder REST endpoints for the desktop client and converts between the
 * server's contract types (FolderInfo, FileInfo, FileSystemItemInfo) and the local data-access
 * models with AutoMapper. Most operations run their request inside the base class's
 * ExecuteCloudActivityAsync, tagged with the folder and an activity kind such as Read, Create or
 * Trim. When another activity is already running, PrioritizeConcurrentActivities lets that
 * folder's sync context decide how the new request ranks. GetFoldersAsync, ArchiveFolderAsync,
 * DownloadFolderAsync and SubFoldersAsync call the API directly without that tagging. Every
 * request passes the base class's shared cancellation token, and every path is relative to the
 * "folders" service URI set in the constructor.
 */
using Autofac;
using AutoMapper;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Folder;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;

namespace Sytetor.Backup.Desktop.Communication.ApiClients;

/// <summary>
/// The type arguments are the per-folder context compared in PrioritizeConcurrentActivities, the
/// item type handed to ExecuteCloudActivityAsync, and the activity kind that tags each call.
/// </summary>
public class FolderApiClient : ApiClientBase<FolderSyncContext, Folder, CloudActivityMonitoredFolder>, IFolderApiClient
{
    private readonly IMapper _mapper;
    
    /// <summary>
    /// The base receives a selector for FolderApiServiceUri, but ServiceUri and BaseAddress are
    /// assigned after the base constructor has run, so each relative path below resolves against
    /// "folders" under Constants.BackupBaseAddress.
    /// </summary>
    public FolderApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient, IMapper mapper) : base(lifetimeScope, apiClient, configure => configure.FolderApiServiceUri)
    {
        this._mapper = mapper;
        this.ApiClient.ServiceUri = "folders";
        this.ApiClient.BaseAddress = Constants.BackupBaseAddress;
    }

    /// <summary>
    /// Only ActivateFolderAsync passes this callback, so it is the only request sent with
    /// ExceptionsHandledExternally set.
    /// </summary>
    private void ConfigureApiRequestDefaultOptions(ApiRequestOptions options)
    {
        options.ExceptionsHandledExternally = true;
    }

    /// <summary>
    /// The context of the activity already running on the folder compares itself with the new
    /// request, for example a Read arriving while a Create is in progress.
    /// </summary>
    protected override ApiCallPrioritizationResult PrioritizeConcurrentActivities(FolderSyncContext current, CloudActivityMonitoredFolder requested)
    {
        return current.PrioritizeAgainst(requested);
    }

    public async Task<IEnumerable<Folder>> GetFoldersAsync()
    {
        // An empty relative path targets the service root itself, and the FolderInfo list is
        // mapped to data-access folders.
        var folders = await this.ApiClient.GetAsync<IEnumerable<FolderInfo>>("", this._emptyQueryParametersCollection, this._cancellationTokenSource.Token);
        
        return this._mapper.Map<IEnumerable<Folder>>(folders);
    }
    
    public async Task<Folder> GetFolderAsync(Folder folder, long folderCloudId)
    {
        return await this.ExecuteCloudActivityAsync(folder, CloudActivityMonitoredFolder.Read, async ct =>
        {
            // The response is read straight into the data-access Folder type and then mapped again
            // to Folder. GetCloudFolderAsync calls the same path but returns the contract
            // FolderInfo.
            var dataAccessModelFolder = await this.ApiClient.GetAsync<Folder>($"{folderCloudId}/", this._emptyQueryParametersCollection, ct: this._cancellationTokenSource.Token);
        
            return this._mapper.Map<Folder>(dataAccessModelFolder);
        });
    }
    
    public async Task<FolderInfo> GetCloudFolderAsync(Folder folder, long folderCloudId)
    {
        return await this.ExecuteCloudActivityAsync(folder, CloudActivityMonitoredFolder.Read, async ct =>
        {
            return await this.ApiClient.GetAsync<FolderInfo>($"{folderCloudId}/", this._emptyQueryParametersCollection, ct: this._cancellationTokenSource.Token);
        });
    }

    public async Task<IEnumerable<File>> GetFilesInFolderAsync(Folder folder, long folderCloudId)
    {
        return await this.ExecuteCloudActivityAsync(folder, CloudActivityMonitoredFolder.Read, async ct =>
        {
            // This differs from GetAllFilesInFolderAsync only in the "files/" path segment, where
            // that method uses "all/".
            var dataTransferModelFiles = await this.ApiClient.GetAsync<IEnumerable<FileInfo>>($"{folderCloudId}/files/", this._emptyQueryParametersCollection, ct: this._cancellationTokenSource.Token);
        
            return this._mapper.Map<IEnumerable<File>>(dataTransferModelFiles);
        });
    }
    
    public async Task<IEnumerable<File>> GetAllFilesInFolderAsync(Folder folder, long folderCloudId)
    {
        return await this.ExecuteCloudActivityAsync(folder, CloudActivityMonitoredFolder.Read, async ct =>
        {
            var dataTransferModelFiles = await this.ApiClient.GetAsync<IEnumerable<FileInfo>>($"{folderCloudId}/all/", this._emptyQueryParametersCollection, ct: this._cancellationTokenSource.Token);
        
            return this._mapper.Map<IEnumerable<File>>(dataTransferModelFiles);
        });
    }

    public async Task<IEnumerable<FileSystemEntry>> GetItemsInFolderAsync(Folder folder, long folderCloudId)
    {
        return await this.ExecuteCloudActivityAsync(folder, CloudActivityMonitoredFolder.Read, async ct =>
        {
            // The items endpoint returns FileSystemItemInfo entries, which are mapped to
            // FileSystemEntry rather than to File or Folder.
            var dataTransferModelItemInfo = await this.ApiClient.GetAsync<IEnumerable<FileSystemItemInfo>>($"{folderCloudId}/items/", this._emptyQueryParametersCollection, ct: this._cancellationTokenSource.Token);
        
            return this._mapper.Map<IEnumerable<FileSystemEntry>>(dataTransferModelItemInfo);
        });
    }
    
    public async Task<IEnumerable<Folder>> GetFolderDescendantsAsync(Folder folder, long rootFolderId, int page)
    {
        return await this.ExecuteCloudActivityAsync(folder, CloudActivityMonitoredFolder.Read, async ct =>
            {
                // Pages hold at most 100 folders each, sorted by ascending id. A caller walks the
                // tree by raising page until a short or empty page comes back.
                var customQueryParams = new Dictionary<string, object>
                {
                    { "page", page },
                    { "orderBy", "id" },
                    { "orderType", "asc" },
                    { "perPage", 100 }
                };

                var dataTransferModelFolders = await this.ApiClient.GetAsync<IEnumerable<Folder>>($"{rootFolderId}/descendants", customQueryParams, ct: this._cancellationTokenSource.Token);
        
                return this._mapper.Map<IEnumerable<Folder>>(dataTransferModelFolders);
            });
    }
    
    public async Task<IEnumerable<File>> GetFilesOfDescendantsAsync(Folder folder, long rootFolderId, int page)
    {
        return await this.ExecuteCloudActivityAsync(folder, CloudActivityMonitoredFolder.Read, async ct =>
        {
            // Only the page number is sent, so sort order and page size are left to the server,
            // unlike GetFolderDescendantsAsync.
            var customQueryParams = new Dictionary<string, object>
            {
                { "page", page }
            };

            var dataTransferModelFiles = await this.ApiClient.GetAsync<IEnumerable<FileInfo>>($"{rootFolderId}/descendants/files/", customQueryParams, ct: this._cancellationTokenSource.Token);
        
            return this._mapper.Map<IEnumerable<File>>(dataTransferModelFiles);
        });
    }

    public async Task<FolderInfo> CreateFolderAsync(Folder folder)
    {
        return await this.ExecuteCloudActivityAsync(folder, CloudActivityMonitoredFolder.Create, async ct =>
        {
            // The mapper builds the body from the local folder, and ParentId is then overwritten,
            // so a folder with no Parent is sent with a null parent.
            var folderDataTransferModel = this._mapper.Map<FolderInfo>(folder);
            // The parent is sent by its cloud id, as UpdateFolderAsync sends it.
            folderDataTransferModel.ParentId = folder.Parent?.CloudId;
        
            // The server's FolderInfo is returned unmapped, so the caller reads the new folder's
            // cloud-side values from the contract type.
            var dataTransferModelFolder = await this.ApiClient.PostAsync<FolderInfo>("", this._emptyQueryParametersCollection, folderDataTransferModel, ct: this._cancellationTokenSource.Token);

            return dataTransferModelFolder;
        });    
    }

    public async Task<bool> RestoreFolderAsync(Folder folder, long folderCloudId)
    {
        return await this.ExecuteCloudActivityAsync(folder, CloudActivityMonitoredFolder.Restore, async ct =>
        {
            // Restore is requested with DELETE on "{id}/restore". The result is true whenever that
            // call completes without throwing.
            await this.ApiClient.DeleteAsync($"{folderCloudId}/restore", this._emptyQueryParametersCollection, ct: this._cancellationTokenSource.Token);

            return true;
        });    
    }

    public async Task<FolderInfo> ActivateFolderAsync(Folder folder, long folderCloudId)
    {
        return await this.ExecuteCloudActivityAsync(folder, CloudActivityMonitoredFolder.Activate, async ct =>
        {
            // An empty FolderInfo is sent as the PUT body, because the action is carried entirely
            // by the "activate" path.
            var dataTransferModelFolder = await this.ApiClient.PutAsync<FolderInfo>($"{folderCloudId}/activate", this._emptyQueryParametersCollection, new FolderInfo(), ct: this._cancellationTokenSource.Token, options => this.ConfigureApiRequestDefaultOptions(options));

            return dataTransferModelFolder;
        });
    }

    public async Task<Folder> UpdateFolderAsync(Folder folder)
    {
        return await this.ExecuteCloudActivityAsync(folder, CloudActivityMonitoredFolder.Update, async ct =>
        {
            var model = this._mapper.Map<FolderInfo>(folder);
            
            // Without a Parent, ParentId becomes null, which the server receives as a folder with
            // no parent.
            model.ParentId = folder.Parent?.CloudId;
        
            // The path uses folder.CloudId, so the folder must already have a cloud id when this
            // is called.
            var dataTransferModelFolder = await this.ApiClient.PutAsync<FolderInfo>($"{folder.CloudId}", this._emptyQueryParametersCollection, model, ct: this._cancellationTokenSource.Token);

            return this._mapper.Map<Folder>(dataTransferModelFolder);
        });    
    }

    public async Task<bool> ArchiveFolderAsync(long folderCloudId)
    {
        // This takes only a cloud id, so it runs without the folder tagging of
        // ExecuteCloudActivityAsync and POSTs an empty string body.
        await this.ApiClient.PostAsync<string>($"{folderCloudId}/archive/", this._emptyQueryParametersCollection, string.Empty, ct: this._cancellationTokenSource.Token);

        return true;    
    }

    public async Task<bool> DeleteFolderAsync(Folder folder, long folderCloudId)
    {
        return await this.ExecuteCloudActivityAsync(folder, CloudActivityMonitoredFolder.Delete, async ct =>
        {
            await this.ApiClient.DeleteAsync($"{folderCloudId}/", this._emptyQueryParametersCollection, ct: this._cancellationTokenSource.Token);

            return true;
        });    
    }

    public async Task<bool> DownloadFolderAsync(Folder folder, string? downloadPath = null)
    {
        // The target is downloadPath when it is given, otherwise folder.Path, and FileMode.Create
        // truncates any file already at that path.
        var stream = new FileStream(downloadPath ?? folder.Path, FileMode.Create);

        await this.ApiClient.DownloadAsync($"{folder.CloudId}/download/", this._emptyQueryParametersCollection, stream, true, ct: this._cancellationTokenSource.Token);

        return true;
    }

    public async Task<IEnumerable<Folder>> SubFoldersAsync(long rootFolderCloudId)
    {
        // A single unpaged request returns every folder under the root, unlike the paged
        // descendants calls.
        var dataTransferModelFolders = await this.ApiClient.GetAsync<IEnumerable<Folder>>($"{rootFolderCloudId}/all", this._emptyQueryParametersCollection, ct: this._cancellationTokenSource.Token);
        
        return this._mapper.Map<IEnumerable<Folder>>(dataTransferModelFolders);
    }
    
    public async Task<Folder> TrimFolderAsync(Folder folder, long folderCloudId)
    {
        return await this.ExecuteCloudActivityAsync(folder, CloudActivityMonitoredFolder.Trim, async ct =>
        {
            // Like activate, the trim action is carried by the path, so the body is an empty
            // FolderInfo.
            var dataTransferModelFolder = await this.ApiClient.PutAsync<FolderInfo>($"{folderCloudId}/trim", this._emptyQueryParametersCollection, new FolderInfo(), ct: this._cancellationTokenSource.Token);

            return this._mapper.Map<Folder>(dataTransferModelFolder);
        });    
    }
    
    public async Task<Folder> ExpandFolderAsync(Folder folder, long folderCloudId, long monitoredCloudId, long parentCloudId)
    {
        return await this.ExecuteCloudActivityAsync(folder, CloudActivityMonitoredFolder.Expand, async ct =>
        {
            // The request type differs from the response type, so the two-type PutAsync overload
            // sends FolderExpandRequestInfo and reads back FolderInfo.
            var expandRequestDataTransferModel = new FolderExpandRequestInfo()
            {
                MonitoredId = monitoredCloudId,
                ParentId = parentCloudId
            };
            
            var dataTransferModelFolder = await this.ApiClient.PutAsync<FolderInfo, FolderExpandRequestInfo>($"{folderCloudId}/expand", this._emptyQueryParametersCollection, expandRequestDataTransferModel, ct: this._cancellationTokenSource.Token);

            return this._mapper.Map<Folder>(dataTransferModelFolder);
        });    
    }
}
