/*
 * Records backed-up files in the data store and looks them up again. Creating a file resolves the
 * configuration's setting and the parent folder, may rewrite the folder path to relative form, and
 * stores a file record seeded from the supplied metadata. It then sends a version notice through
 * the communication facility, in a direction chosen by the setting. Lookups by id, by name within
 * a folder and by path go to the data contract facility, and the path lookup also reloads the
 * parent folder. Public methods log failures and return null or a file flagged with HasErrors
 * instead of throwing.
 */
using AutoMapper;

using Microsoft.Extensions.Logging;

using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;

using System.Diagnostics;

using DataAccess = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess;

namespace Sytetor.Backup.Desktop.FolderBackup.Components
{
#pragma warning disable CS1591
    public partial class FileManager : ComponentBase<IFolderBackupContext>, IFileManager, IExceptionProcessor<DataAccess.Model.File>
    {
        #region Implements IFileManager

        #region Creation

        public async Task<DataAccess.Model.File> CreateFileAsync(string name, Guid? parentId, FileMetadata? metadata)
        {
            // The outer try catches every exception raised below, including the ones thrown on
            // purpose for missing metadata, setting or folder, so callers get a file with
            // HasErrors set instead of an exception.
            try
            {
                // Metadata is required because the new record copies its id, removal flag, hash
                // and modification time.
                if (metadata == null)
                {
                    throw new PluggedMessage("CreateFileAsync")
                        .Variables([
                            name,
                            parentId?.ToString() ?? "",
                        ])
                        .Context("No metadata information associated with this file")
                        .ToException();
                }

                // The setting is looked up by the context's ConfigurationName and decides both the
                // path form and the submission direction further down.
                var setting = await _setting.GetSettingForIdentifierAsync(_folderBackupContext.ConfigurationName);
                if (setting == null)
                {
                    throw new ConfigurationErrorsException("");
                }

                // The lookup receives parentId even when it is null, and a null result ends
                // creation with an error.
                var folder = await _dataContractFacility.Folder.GetForIdAsync(parentId)
                     ?? throw new PluggedMessage("CreateFileAsync")
                         .Variables([
                             name,
                            parentId?.ToString() ?? "",
                         ])
                         .Context("No folder with this id exists")
                         .ToException();

                // With relative paths enabled, the folder's Path is replaced by its relative form
                // and persisted before the file is attached to that folder.
                if (setting.IsRelativePath)
                {
                    folder.Path = folder.GetRelativePath();
                    await _dataContractFacility.Folder.UpdateAsync(folder.Id.Value, folder);
                }

                // Metadata.Current starts as a copy of the supplied hash and modification time,
                // while OriginalMetaData keeps the supplied object itself and HasBeenDeleted
                // mirrors metadata.IsRemoved.
                var file = new DataAccess.Model.File()
                {
                    Name = name,
                    ParentFolder = folder,
                    OriginalMetaData = metadata,
                    HasBeenDeleted = metadata.IsRemoved,
                    OriginalMetadataId = metadata.Id,
                    Metadata = new FileMetadata()
                    {
                        Current = new()
                        {
                            LastModifiedOn = metadata.LastModifiedOn,
                            Hash = metadata.Hash,
                        }
                    }
                };

                // The result of AddAsync replaces the local record, so the version info below
                // takes its FileId from the returned record.
                file = await _dataContractFacility.File.AddAsync(file)
                    ?? throw new PluggedMessage("CreateFileAsync")
                        .Variables([
                            name,
                            parentId?.ToString() ?? "",
                        ])
                        .Context("Unable to create file")
                        .ToException();

                // This inner try keeps a failed submission from turning into an error result: the
                // exception only goes to debug output and the stored file is still returned.
                try
                {
                    var fileVersionInfo = new FileVersionInfo()
                    {
                        OriginalMetaDataId = metadata.Id.Value,
                        FileId = file.Id.Value,
                        IsRemoved = metadata.IsRemoved
                    };

                    var fileVersionRequest = new FileRequest()
                    {
                        ConfigurationName = _folderBackupContext.ConfigurationName,
                        Data = fileVersionInfo
                    };

                    FileResponse? fileVersionResponse;

                    // A setting with a Folder value submits remote-to-local, and any other setting
                    // submits local-to-remote.
                    if (setting.Folder.HasValue)
                    {
                        fileVersionResponse = await _communicationFacility.File.SubmitRemoteToLocalAsync(fileVersionRequest);
                    }
                    else
                    {
                        fileVersionResponse = await _communicationFacility.File.SubmitLocalToRemoteAsync(fileVersionRequest);
                    }
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e.Collective());
                }

                return file;
            }
            catch (Exception e)
            {
                // After logging, the caller receives a new, otherwise empty File with HasErrors
                // set rather than null.
                _log.LogError(e.Collective());
                return new DataAccess.Model.File() { HasErrors = true };
            }
        }
        #endregion

        #region Retrival

        /// <summary>
        /// Searches by name inside folder.Id. Any exception, including one from a folder whose Id
        /// has no value, is logged and yields null.
        /// </summary>
        public async Task<DataAccess.Model.File?> FindForNameInFolderAsync(string name, Folder folder)
        {
            try
            {
                var file = await _dataContractFacility.File.FindByNameInFolderAsync(name, folder.Id.Value);

                return file;
            }
            catch (Exception e)
            {
                _log.LogError(e.Collective());
            }

            return null;
        }

        /// <summary>
        /// Returns the stored file for the id, or null after logging any exception.
        /// </summary>
        public async Task<DataAccess.Model.File?> GetFileForIdAsync(Guid? id)
        {
            try
            {
                var file = await _dataContractFacility.File.GetForIdAsync(id);

                return file;
            }
            catch (Exception e)
            {
                _log.LogError(e.Collective());
                return default;
            }
        }
        #endregion

        #region Mechanics

        /// <summary>
        /// Asks the data store to exclude the area under path from retrieval, and only logs errors.
        /// </summary>
        public async Task ExcludeTracking(string path)
        {
            try
            {
                await _dataContractFacility.File.ExcludeRetrivalForArea(path);
            }
            catch (Exception e)
            {
                _log.LogError(e.Collective());
            }
        }
        #endregion

        /// <summary>
        /// Finds the file matching path, then reloads its parent folder by id. The reloaded folder
        /// replaces ParentFolder only when the pull returns one; otherwise the original
        /// ParentFolder stays.
        /// </summary>
        public async Task<DataAccess.Model.File?> FetchForPathAsync(string path)
        {
            try
            {
                var result = await _dataContractFacility.File.FetchMatchForPathAsync(path);
                if (result!=null)
                {
                    var pull = await _dataContractFacility.Folder.PullForIdAsync(result.ParentFolder.Id);
                    if (pull != null)
                        result.ParentFolder = pull;
                }
                return result;
            }
            catch (Exception e)
            {
                _log.LogError(e.Collective());
            }

            return default;
        }
        #endregion

        /// <summary>
        /// Builds the absolute path from the folder on the facility's Drive, creates the file there
        /// under metadataId, then reads its hash and last change time back from disk. Unlike the
        /// public methods it has no try block, so failures reach the caller.
        /// </summary>
        private async Task<FileMetadata> CreateFileForNameInFolderAsync(Guid metadataId, string fileName, Folder parentFolder)
        {
            string basePath = parentFolder.GetAbsolutePath(_fileSystemFacility.Drive);
            string path = _fileSystemFacility.File.CombinePath(basePath, fileName);

            await _fileSystemFacility.File.CreateAsync(metadataId, path);

            var result = new FileMetadata
            {
                OriginalId = metadataId,
                OriginalParentFolderId = parentFolder.Id.Value,
                Hash = await _fileSystemFacility.File.GetHashForPathAsync(path),
                LastModifiedOn = _fileSystemFacility.File.GetLastChangeForPath(path),
                FileName = fileName,
            };

            return result;
        }
        
        #region Implementation IExceptionProcessor<File>
        
        /// <summary>
        /// Returns a new File with HasErrors set whatever the sender and exception are, the same
        /// result CreateFileAsync gives on failure.
        /// </summary>
        public async Task<DataAccess.Model.File> HandleExceptionAsync(DataAccess.Model.File sender, Exception exception)
        {
            return new DataAccess.Model.File() { HasErrors = true };
        }
        #endregion
    }
#pragma warning restore CS1591
}
