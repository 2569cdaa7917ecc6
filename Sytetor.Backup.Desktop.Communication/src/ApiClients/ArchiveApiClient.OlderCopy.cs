using AutoMapper;
using Autofac;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.Communication.ApiClients
{
    /// <summary>
    /// Talks to the cloud archive service. Every call shares one cancellation token source, so
    /// cancelling it aborts all in-flight requests of this client at once.
    /// </summary>
    public class ArchiveApiClient : ApiClientBase, IArchiveApiClient
    {
        private readonly IMapper _mapper;

        public ArchiveApiClient(ILifetimeScope lifetimeScope,
                                IApiClient apiClient,
                                IMapper mapper)
            : base(lifetimeScope,
                   apiClient,
                   config => config.ArchiveApiServiceUri)
        {
            _mapper = mapper;

            // Every route below is relative to the "archives" service Uri set here on the injected
            // client. For example, "folders/5" is addressed under that service.
            apiClient.ServiceUri = "archives";
            apiClient.BaseAddress = Constants.BackupBaseAddress;
        }

        #region Archive CRUD

        /// <summary>
        /// Gets all the archives in the cloud
        /// </summary>
        /// <returns>A list of archive info items</returns>
        public async Task<IEnumerable<ArchiveInfo>> GetArchivesAsync()
        {
            // An empty path addresses the archives service root itself.
            var result = await ApiClient.GetAsync<IEnumerable<ArchiveInfo>>("", _emptyQueryParametersCollection, _cancellationTokenSource.Token);

            return _mapper.Map<IEnumerable<ArchiveInfo>>(result);
        }

        /// <summary>
        /// Gets archive info for the given cloud archive id
        /// </summary>
        /// <param name="archiveCloudId">archive id for cloud</param>
        /// <returns>Archive info including its properties</returns>
        public async Task<ArchiveInfo> GetArchiveAsync(long archiveCloudId)
        {
            // The trailing slash after the id is part of the route form used for single archives.
            var result = await ApiClient.GetAsync<ArchiveInfo>(
                $"{archiveCloudId}/",
                _emptyQueryParametersCollection,
                _cancellationTokenSource.Token
            );

            return _mapper.Map<ArchiveInfo>(result);
        }

        /// <summary>
        /// Creates a new archive entry and gets back its id with other related properties
        /// </summary>
        /// <returns>new archive info created</returns>
        public async Task<ArchiveInfo> CreateArchiveAsync()
        {
            // This posts with no body, so the new archive's id and properties come entirely from
            // the server's reply.
            var result = await ApiClient.PostAsync<ArchiveInfo, object>("", _emptyQueryParametersCollection, cancellationToken: _cancellationTokenSource.Token);

            return _mapper.Map<ArchiveInfo>(result);
        }

        #endregion

        #region Archive Item CRUD

        /// <summary>
        /// Get all the folders that've been archived in the cloud
        /// </summary>
        /// <returns>fodler archive items with all their children</returns>
        public async Task<IEnumerable<ArchiveItemInfo>> GetArchiveFoldersAsync()
        {
            var result = await ApiClient.GetAsync<IEnumerable<ArchiveFolderInfo>>("folders", _emptyQueryParametersCollection, _cancellationTokenSource.Token);

            return _mapper.Map<IEnumerable<ArchiveItemInfo>>(result);
        }

        /// <summary>
        /// Get archive info for a single archived folder
        /// </summary>
        /// <param name="folderId">cloud archive id for the folder</param>
        /// <returns>archived folder with all its children</returns>
        public async Task<ArchiveItemInfo> GetArchiveFolderAsync(long folderId)
        {
            var result = await ApiClient.GetAsync<ArchiveFolderInfo>(
                $"folders/{folderId}",
                _emptyQueryParametersCollection,
                _cancellationTokenSource.Token
            );

            return _mapper.Map<ArchiveItemInfo>(result);
        }

        /// <summary>
        /// Get all archived files
        /// </summary>
        /// <returns>archived files in a list</returns>
        public async Task<IEnumerable<ArchiveItemInfo>> GetArchiveFilesAsync()
        {
            var result = await ApiClient.GetAsync<IEnumerable<ArchiveFileInfo>>("files", _emptyQueryParametersCollection, _cancellationTokenSource.Token);

            return _mapper.Map<IEnumerable<ArchiveItemInfo>>(result);
        }

        /// <summary>
        /// Get archive file from cloud
        /// </summary>
        /// <param name="fileId">Archive file's id on cloud</param>
        /// <returns>Archive file information</returns>
        public async Task<ArchiveItemInfo> GetArchiveFileAsync(long fileId)
        {
            var result = await ApiClient.GetAsync<ArchiveFileInfo>(
                $"files/{fileId}",
                _emptyQueryParametersCollection,
                _cancellationTokenSource.Token
            );

            return _mapper.Map<ArchiveItemInfo>(result);
        }

        /// <summary>
        /// Gets all archived folders and files of a given archived folder
        /// </summary>
        /// <param name="folderId">cloud id of archived folder</param>
        /// <returns>Contents of the archived folder</returns>
        public async Task<IEnumerable<ArchiveItemInfo>> GetArchiveItemsAsync(long folderId)
        {
            // Returns only the direct contents listed by the server for this folder id.
            var result = await ApiClient.GetAsync<IEnumerable<ArchiveItemInfo>>($"folders/{folderId}/items", _emptyQueryParametersCollection, _cancellationTokenSource.Token);

            return _mapper.Map<IEnumerable<ArchiveItemInfo>>(result);
        }

        /// <summary>
        /// Creates an entry for archiving a root folder on cloud
        /// </summary>
        /// <param name="folder">Folder object containing all needed info</param>
        public async Task<ArchiveFolderInfo> ArchiveFolderAsync(Folder folder)
        {
            var archiveFolder = _mapper.Map<ArchiveFolderRequestInfo>(folder);

            // The response is returned as received, without the mapping step the other methods
            // apply.
            return await ApiClient.PostAsync<ArchiveFolderInfo, ArchiveFolderRequestInfo>("folders", _emptyQueryParametersCollection, archiveFolder, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Creates an entry for archiving a subfolder having parent folder on cloud
        /// </summary>
        /// <param name="folder">Folder object containing all needed info</param>
        /// <returns>Info object for newly created archive folder</returns>
        public async Task<ArchiveItemInfo> ArchiveSubFolderAsync(Folder folder)
        {
            var archiveItem = _mapper.Map<ArchiveItemInfo>(folder);

            // This uses the same "folders" route as ArchiveFolderAsync. Only the body type
            // differs, an item info rather than a folder request.
            var result = await ApiClient.PostAsync<ArchiveItemInfo>("folders", _emptyQueryParametersCollection, archiveItem, _cancellationTokenSource.Token);

            return _mapper.Map<ArchiveItemInfo>(result);
        }

        /// <summary>
        /// Creates an archive entry for a file on cloud.
        /// This needs to be called before uploading one by one files to receive cloudIds
        /// </summary>
        /// <param name="file">File object containing all needed info</param>
        /// <returns>Info object for newly created archive file entry</returns>
        public async Task<ArchiveFileInfo> ArchiveFileAsync(Interoperability.Domains.DataAccess.Model.File file)
        {
            // Registers the file so the server assigns the CloudId that UploadArchiveFileAsync
            // later needs.
            var archiveFile = _mapper.Map<ArchiveFileRequestInfo>(file);

            return await ApiClient.PostAsync<ArchiveFileInfo, ArchiveFileRequestInfo>("files", _emptyQueryParametersCollection, archiveFile, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Uploads a given archive file info
        /// </summary>
        /// <param name="archiveItem">Archive item info to be uploaded</param>
        /// <returns>True if the operation is successful</returns>
        public async Task<bool> UploadArchiveFileAsync(ArchiveItemInfo archiveItem)
        {
            // The local path and CloudId are taken from the mapped file, so both must survive the
            // mapping from the archive item.
            var file = _mapper.Map<Interoperability.Domains.DataAccess.Model.File>(archiveItem);

            // FileMode.Open throws if the file at the mapped path no longer exists, so a file
            // moved or deleted after registration fails here. CloudId must already be filled,
            // normally from ArchiveFileAsync, or the upload route is built with the wrong id.
            var stream = new FileStream(file.Path, FileMode.Open);

            await ApiClient.UploadStreamAsync(
                $"files/upload/{file.CloudId}",
                stream,
                true,
                _cancellationTokenSource.Token,
                configuration =>
                {
                    // Chunked transfer lets the request start without announcing the file length
                    // first, so large files are streamed rather than sized up front.
                    configuration.SendContentChunked = true;
                }
            );

            // Always true once the upload returns. Failures and cancellation come back as
            // exceptions, never as false.
            return true;
        }

        /// <summary>
        /// Download an archived folder
        /// </summary>
        /// <param name="folder">Cloud info for the folder, make sure cloud id and item id is filled</param>
        /// <returns>True if it's successful</returns>
        public async Task<bool> DownloadArchiveFolderAsync(ArchiveItemInfo folder, string downloadPath = null)
        {
            // FileMode.Create overwrites any existing file. When downloadPath is null, the
            // folder's own Path is a directory, so the download is saved beside it as a .zip file
            // of the same name.
            var stream = new FileStream(downloadPath ?? folder.Path + ".zip", FileMode.Create);

            await ApiClient.DownloadAsync(
                $"folders/{folder.CloudId}/download",
                _emptyQueryParametersCollection,
                stream,
                true,
                _cancellationTokenSource.Token
            );

            // Always true once the download returns. Errors and cancellation propagate as
            // exceptions.
            return true;
        }

        /// <summary>
        /// Download an archived file
        /// </summary>
        /// <param name="file">Cloud info for the file, make sure cloud id and item id is filled</param>
        /// <returns>True if it's successful</returns>
        public async Task<bool> DownloadArchiveFileAsync(ArchiveItemInfo file, string downloadPath = null)
        {
            // FileMode.Create overwrites any existing file. A null downloadPath falls back to the
            // file's own Path, replacing whatever is there.
            var stream = new FileStream(downloadPath ?? file.Path, FileMode.Create);

            await ApiClient.DownloadAsync(
                $"files/{file.CloudId}/download",
                _emptyQueryParametersCollection,
                stream,
                true,
                _cancellationTokenSource.Token
            );

            // Always true once the download returns. Errors surface as exceptions.
            return true;
        }

        /// <summary>
        /// Updates the cloud archive entry for given archive info.
        /// This is required to mark an archive process as complete
        /// </summary>
        /// <param name="archive">Archive info to update</param>
        /// <returns>Updated archive info</returns>
        public async Task<ArchiveInfo> FinishArchiveProcessAsync(ArchiveInfo archive)
        {
            // The archive's Id selects the entry to update. The trailing slash matches the form
            // used by GetArchiveAsync and DeleteArchiveAsync.
            var result = await ApiClient.PutAsync<ArchiveInfo>($"{archive.Id}/", _emptyQueryParametersCollection, archive, _cancellationTokenSource.Token);

            return _mapper.Map<ArchiveInfo>(result);
        }

        #endregion

        #region Archive History

        public async Task<bool> DeleteArchiveAsync(long archiveId)
        {
            // This uses the same "{id}/" form as the get and update routes for a single archive.
            await ApiClient.DeleteAsync($"{archiveId}/", _emptyQueryParametersCollection, _cancellationTokenSource.Token);

            // Always true once the delete returns. A failed delete throws rather than returning
            // false.
            return true;
        }

        #endregion
    }
}
