/*
 * Wraps the archive web service: each method sends one HTTP request through the inherited
 * ApiClient and, for most calls, passes the reply through AutoMapper into the types callers use.
 * Local Folder and File models are mapped to request contracts before posting, and archive items
 * are mapped back to File to find the local path for uploads. Every request shares the base
 * class's empty query-parameter collection and the token of its cancellation token source, so
 * cancelling that source affects every call that uses it.
 */
using System.Net.Http.Json;
using Autofac;
using AutoMapper;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Communication.ApiClients;

/// <summary>
/// Adds only the mapper to the state ApiClientBase already holds.
/// </summary>
public class ArchiveApiClient : ApiClientBase, IArchiveApiClient
{
    private readonly IMapper _mapper;

    /// <summary>
    /// The base receives a selector for ArchiveApiServiceUri from the configuration. The two
    /// assignments below run after the base constructor has finished, on the injected apiClient,
    /// and set its service segment and base address.
    /// </summary>
    public ArchiveApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient, IMapper mapper)
        : base(lifetimeScope, apiClient, config => config.ArchiveApiServiceUri)
    {
        _mapper = mapper;
        apiClient.ServiceUri = "archives";
        apiClient.BaseAddress = Constants.BackupBaseAddress;
    }

    #region IArchiveApiClient Implementation

    /// <summary>
    /// GETs the collection at the empty relative path and runs it through the mapper, even though
    /// the source and target types match.
    /// </summary>
    public async Task<IEnumerable<ArchiveInfo>> GetArchivesAsync()
    {
        var archives =
            await ApiClient.GetAsync<IEnumerable<ArchiveInfo>>("", _emptyQueryParametersCollection,
                _cancellationTokenSource.Token);

        return _mapper.Map<IEnumerable<ArchiveInfo>>(archives);
    }

    /// <summary>
    /// The id goes into the path with a trailing slash, so 42 becomes "42/".
    /// </summary>
    public async Task<ArchiveInfo> GetArchiveAsync(long archiveCloudId)
    {
        var archive =
            await ApiClient.GetAsync<ArchiveInfo>($"{archiveCloudId}/", _emptyQueryParametersCollection,
                _cancellationTokenSource.Token);

        return _mapper.Map<ArchiveInfo>(archive);
    }

    /// <summary>
    /// Posts a default (null) body typed as object, then maps the server's reply.
    /// </summary>
    public async Task<ArchiveInfo> CreateArchiveAsync()
    {
        var archive =
            await ApiClient.PostAsync<ArchiveInfo, object>("", _emptyQueryParametersCollection, default,
                _cancellationTokenSource.Token);

        return _mapper.Map<ArchiveInfo>(archive);
    }

    /// <summary>
    /// Folder contracts are mapped into the shared ArchiveItemInfo shape, as the file methods below
    /// do, so callers can handle both alike.
    /// </summary>
    public async Task<IEnumerable<ArchiveItemInfo>> GetArchiveFoldersAsync()
    {
        var folders =
            await ApiClient.GetAsync<IEnumerable<ArchiveFolderInfo>>("folders", _emptyQueryParametersCollection,
                _cancellationTokenSource.Token);
        
        return _mapper.Map<IEnumerable<ArchiveItemInfo>>(folders);
    }
    
    public async Task<ArchiveItemInfo> GetArchiveFolderAsync(long folderId)
    {
        var folder =
            await ApiClient.GetAsync<ArchiveFolderInfo>($"folders/{folderId}", _emptyQueryParametersCollection,
                _cancellationTokenSource.Token);

        return _mapper.Map<ArchiveItemInfo>(folder);
    }
    
    public async Task<IEnumerable<ArchiveItemInfo>> GetArchiveFilesAsync()
    {
        var files =
            await ApiClient.GetAsync<IEnumerable<ArchiveFileInfo>>("files", _emptyQueryParametersCollection,
                _cancellationTokenSource.Token);

        return _mapper.Map<IEnumerable<ArchiveItemInfo>>(files);
    }

    public async Task<ArchiveItemInfo> GetArchiveFileAsync(long fileId)
    {
        var file =
            await ApiClient.GetAsync<ArchiveFileInfo>($"files/{fileId}", _emptyQueryParametersCollection,
                _cancellationTokenSource.Token);

        return _mapper.Map<ArchiveItemInfo>(file);
    }
    
    /// <summary>
    /// For example, folder 7 requests "folders/7/items". The items come back already typed as
    /// ArchiveItemInfo and still pass through the mapper.
    /// </summary>
    public async Task<IEnumerable<ArchiveItemInfo>> GetArchiveItemsAsync(long folderId)
    {
        var archiveItems =
            await ApiClient.GetAsync<IEnumerable<ArchiveItemInfo>>($"folders/{folderId}/items", _emptyQueryParametersCollection,
                _cancellationTokenSource.Token);

        return _mapper.Map<IEnumerable<ArchiveItemInfo>>(archiveItems);
    }

    /// <summary>
    /// Unlike the sub-folder variant, the request body is an ArchiveFolderRequestInfo and the reply
    /// is returned unmapped as ArchiveFolderInfo.
    /// </summary>
    public async Task<ArchiveFolderInfo> ArchiveFolderAsync(Folder folder)
    {
        var folderInfo = _mapper.Map<ArchiveFolderRequestInfo>(folder);
        return await ApiClient.PostAsync<ArchiveFolderInfo, ArchiveFolderRequestInfo>($"folders", _emptyQueryParametersCollection,
            folderInfo, _cancellationTokenSource.Token);
    }

    /// <summary>
    /// Posts to the same "folders" route, but sends the folder mapped as an ArchiveItemInfo and
    /// maps the reply back to that type.
    /// </summary>
    public async Task<ArchiveItemInfo> ArchiveSubFolderAsync(Folder folder)
    {
        var folderInfo = _mapper.Map<ArchiveItemInfo>(folder);
        var cloudFolderInfo =
            await ApiClient.PostAsync<ArchiveItemInfo>($"folders", _emptyQueryParametersCollection, folderInfo,
                _cancellationTokenSource.Token);

        return _mapper.Map<ArchiveItemInfo>(cloudFolderInfo);
    }

    /// <summary>
    /// Only metadata is posted here; content bytes are sent by UploadArchiveFileAsync.
    /// </summary>
    public async Task<ArchiveFileInfo> ArchiveFileAsync(File file)
    {
        var fileInfo = _mapper.Map<ArchiveFileRequestInfo>(file);
        return await ApiClient.PostAsync<ArchiveFileInfo, ArchiveFileRequestInfo>($"files", _emptyQueryParametersCollection, fileInfo,
            _cancellationTokenSource.Token);
    }

    public async Task<bool> UploadArchiveFileAsync(ArchiveItemInfo archiveItem)
    {
        // Mapping to File yields both the local Path to read and the CloudId that names the upload
        // route.
        var file = _mapper.Map<File>(archiveItem);
        // FileShare.Read lets other readers open the file but blocks writers during the upload. A
        // missing file throws here, before any request is made.
        await using var uploadStream = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Content is sent chunked. The stream is disposed only after this await returns.
        await ApiClient.UploadStreamAsync($"files/upload/{file.CloudId}", uploadStream, true,
            _cancellationTokenSource.Token, options => { options.SendContentChunked = true; });

        // Returns true only when the upload completes without throwing; a failure surfaces as an
        // exception, never as false.
        return true;
    }

    public async Task<bool> DownloadArchiveFolderAsync(ArchiveItemInfo folder, string? downloadPath = null)
    {
        // Without downloadPath the folder's own Path is a directory, so the download is saved
        // beside it as a .zip file of the same name. FileMode.Create truncates any existing file
        // there before bytes arrive, and FileShare.None keeps it locked until the stream is disposed.
        await using var downloadStream =
            new FileStream(downloadPath ?? folder.Path + ".zip", FileMode.Create, FileAccess.Write, FileShare.None);

        // Response bytes are written into the stream opened above, and an exception ends the
        // method without returning.
        await ApiClient.DownloadAsync($"folders/{folder.CloudId}/download", _emptyQueryParametersCollection, downloadStream,
            true, _cancellationTokenSource.Token);

        return true;
    }
    
    public async Task<bool> DownloadArchiveFileAsync(ArchiveItemInfo file, string? downloadPath = null)
    {
        // Without downloadPath the file's own Path is the target; truncation and locking are as
        // in the folder download.
        await using var downloadStream =
            new FileStream(downloadPath ?? file.Path, FileMode.Create, FileAccess.Write, FileShare.None);

        await ApiClient.DownloadAsync($"files/{file.CloudId}/download", _emptyQueryParametersCollection, downloadStream,
            true, _cancellationTokenSource.Token);

        return true;
    }

    /// <summary>
    /// PUTs the whole archive to its Id route, so Id 5 targets "5/", and maps the server's version
    /// back.
    /// </summary>
    public async Task<ArchiveInfo> FinishArchiveProcessAsync(ArchiveInfo archive)
    {
        var archiveRequest =
            await ApiClient.PutAsync<ArchiveInfo>($"{archive.Id}/", _emptyQueryParametersCollection, archive,
                _cancellationTokenSource.Token);

        return _mapper.Map<ArchiveInfo>(archiveRequest);
    }

    /// <summary>
    /// As in the other bool methods, true means the DELETE completed; errors arrive as exceptions.
    /// </summary>
    public async Task<bool> DeleteArchiveAsync(long archiveId)
    {
        await ApiClient.DeleteAsync($"{archiveId}/", _emptyQueryParametersCollection,
                _cancellationTokenSource.Token);

        return true;
    }

    #endregion
}
