/*
 * Keeps local file records and their cloud copies in step for renames, moves, reverts, resets and
 * cleanup of deleted records. RenameAsync and MoveFileAsync write the local record through
 * _fileRepository and reach the cloud through _fileApi and _versionApi; RenameAsync writes locally
 * first, while MoveFileAsync changes the local record only after the cloud move succeeds.
 * ResetFileLocallyAsync strips a record of its sync and cloud state, and
 * ProcessActivityExceptionAsync calls it when the cloud answers 404. Many paths log failures and
 * return a value instead of throwing.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System.Security.Cryptography;
using System.IO;
using System.Data;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Autofac;
using System.Data.Common;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;

namespace Sytetor.Backup.Desktop.FolderBackup.Components
{
    public partial class FileManager 
        : ComponentBase<IFolderBackupContext>, IFileManager
    {
        /// <summary>
        /// The local database is updated before any cloud call, so the local rename stays in place
        /// even if the cloud steps fail. Exceptions are logged and the current file reference is
        /// returned, which after the update is the repository's copy.
        /// </summary>
        public async Task<File?> RenameAsync(File file, string newPath, CancellationToken ct = default)
        {
            
            try
            {

                file.Name = Path.GetFileName(newPath);
                file.Path = newPath;
                file.Extension = Path.GetExtension(newPath);

                file = await _fileRepository.UpdateAsync(file, options =>
                {
                    options.DefaultPropertyIgnoranceEnabled = false;
                });

                // Only Backup and MonitoredChild entries go on to the cloud steps; any other
                // managed type stops after the local update.
                if (file.ManagedType
                    is not (ManagedFileSystemEntry.ManagedFileSystemEntryType.Backup
                    or ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredChild))
                {
                    Logger.LogDebug("Non-monitored ({fileManagedType}) file rename applied to local database only. File: '{file}'",
                        file.ManagedType, file);
                    return file;
                }

                // An already ensured file is used as is; otherwise the ensured result replaces the
                // reference, and the rest of the method works on that result.
                file = file.IsEnsured ?  file : await EnsureFileAsync(file);
                

                // Without a CloudId there is no cloud record to rename, so the local result is
                // returned.
                if(file is not { CloudId: {} })
                {
                    return file;
                }

                // The file counts as deleted if it has a local DeletedAt or its cloud file has
                // StatusId 5; it is restored first so the rename is applied to an active cloud
                // file.
                var isLatestDeleted = file.DeletedAt is not null ||
                                      file.CloudFile is {StatusId: 5};

                if (isLatestDeleted)
                {
                    await RestoreAsync(file, ct);
                }

                // A single version updates the file itself; otherwise the highest VersionNumber is
                // renamed, e.g. versions 1, 2 and 3 rename version 3. If CloudVersions is null,
                // MaxBy is skipped, prevVersion is null and nothing is sent.
                if (file.CloudVersions?.Count == 1)
                {
                    await _fileApi.UpdateFileAsync(file);
                }
                else
                {
                    var prevVersion 
                        = file.CloudVersions?.MaxBy(item => item.VersionNumber);
                    
                    // The version call is made only when the name actually differs, so an
                    // unchanged name costs no request.
                    if(prevVersion is not null
                        && prevVersion.Name != Path.GetFileName(file.Name))
                    {
                        await _versionApi.UpdateFileVersionAsync(file, new()
                        {
                            Id = prevVersion.Id,
                            Name = Path.GetFileName(file.Name)
                        });
                    }
                }

                Logger.LogDebug("File renamed: '{file}'",
                        file);

                return file;
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Rename failed for file: '{BackupFile}'", file);
                return file;
            }
        }

        /// <summary>
        /// Loads the record by id, passing "Parent" to the repository, then runs the rename on it.
        /// </summary>
        public async Task<File?> RenameAsync(long fileId, string newPath,
            CancellationToken ct = default)
        {
            var file = await _fileRepository.GetAsync(fileId, "Parent");
            
            return await RenameAsync(file, newPath, ct);
        }

        public async Task<File?> RevertFileAsync(File file, int versionNumber, CancellationToken ct = default)
        {

            // The requested version is downloaded beside the current file with ".revert" appended,
            // e.g. C:\docs\a.txt becomes C:\docs\a.txt.revert; the record itself is returned
            // unchanged.
            await DownloadVersionAsync(file, versionNumber,
                file.Path + ".revert", ct);


            return file;
        }

        public async Task<File?> RevertFileAsync(long fileId, int versionNumber, CancellationToken ct = default)
        {

            var file = await _fileRepository.GetAsync(fileId);

            return await RevertFileAsync(file, versionNumber, ct);
        }

        /// <summary>
        /// Clear files older than threashold
        /// </summary>
        public async Task ClearOutdatedFilesAsync()
        {
            try
            {
                // The cutoff is 60 days before the current local time; records whose DeletedAt is
                // at or before it match, and records with no DeletedAt never match.
                var dateLimit = DateTime.Now - TimeSpan.FromDays(60);
                // Clear Old Files
                var oldFiles = await _fileRepositoryFactory.ScopeAsync(async repository =>
                {


                    // The query runs inside a scoped repository and is materialized with ToList
                    // before the scope ends; the delete then goes through _fileRepository.
                    return (await repository.QueryLazyAsync(folder => folder.DeletedAt <= dateLimit))
                        .ToList();
                });

                if (oldFiles.Any())
                {
                    Logger.LogInformation("Cleaning up {outdatedFilesCount} outdated files. Files;\n{desc}",
                        oldFiles.Count(),
                        string.Join("\n", oldFiles.Select(file =>
                            $"Cloud Id: {file.CloudId} Deleted At: {file.DeletedAt} Path: {file.Path}")));

                    await _fileRepository.DeleteRangeAsync(oldFiles);
                }

            }
            catch (Exception exception)
            {
                // Any failure is logged and swallowed, so callers never see an exception from the
                // cleanup.
                Logger.LogError(exception, "Error clearing outdated files!");
            }
        }

        /// <summary>
        /// Move file to the destination folder
        /// </summary>
        public async Task<bool> MoveFileAsync(File movedFile, Folder destinationFolder)
        {
            // The cloud move runs first and both CloudIds must be set; the local record changes
            // only when the API returns a non-null result.
            if (await _fileApi.MoveFileAsync(movedFile, movedFile.CloudId!.Value, destinationFolder.CloudId!.Value, true) is not null)
            {
                Logger.LogInformation("Moved {movedFileName} file from {movedFileParentPath} to {destinationFolderPath}", movedFile.Name, Path.GetDirectoryName(movedFile.Path), destinationFolder.Path);


                // The path is rebuilt from the destination and the current name, e.g. D:\dest and
                // report.pdf give D:\dest\report.pdf. Clearing DeletedAt makes the moved record
                // live again.
                movedFile.Path = Path.Join(destinationFolder.Path, movedFile.Name);
                movedFile.DeletedAt = null;
                movedFile.Parent = destinationFolder;
                await _fileRepository.UpdateAsync(movedFile, options =>
                {
                    options.DefaultPropertyIgnoranceEnabled = false;
                });
                return true;
            }
          
            return false;
        }

        public async Task<bool> MoveFileExtendedAsync(File file, Folder destinationFolder, bool activateFile)
        {

            /*
             * In recovery mode, we will ignore system ignored files during move operations
             *
            */

            if (file.CurrentRecoveryMode is not null && file.Path.IsIgnoredFile())
            {
                // In recovery mode, ignored files are reported as moved without touching the cloud
                // or the database.
                return true;
            }

         

            if (activateFile)
            {
                // These values are set before the move, so the update inside MoveFileAsync stores
                // them along with the new path.
                file.ManagedType = ManagedFileSystemEntry.ManagedFileSystemEntryType.Backup;
                file.Restored = true;
            }

            
            
            // Marked not ensured before the move, so a later ensure checks the record against the
            // cloud again.
            file.MarkAsNotEnsured();
            
            if(!await MoveFileAsync(file, destinationFolder))
            {
                Logger.LogWarning("Folder DEL cannot be applied. Requested Folder: '{0}'", destinationFolder);
                return false;
            }
     

            return true;
        }

        private async Task LoadCloudFileAsync(File file)
        {
            if (file.CloudId is null)
            {
                return;
            }

            // Versions are sorted newest first by VersionDate. CloudFile comes from the last
            // active version, then the last version, then the last base version, and only if none
            // of these has one is it fetched by CloudId.
            file.CloudVersions = (await _fileApi.GetFileVersionsAsync(file, file.CloudId ?? -1)).OrderByDescending(v => v.VersionDate).ToList();
            file.CloudFile = file.CloudLastActiveVersion?.File
                             ?? file.CloudLastVersion?.File ?? file.CloudLastBaseVersion?.File
                             ?? await _fileApi.GetFileAsync(file, file.CloudId.Value);
        }

        public async Task<File> ResetFileLocallyAsync(File file, bool saveChanges, CancellationToken ct = default)
        {
            // Hash, version number, cloud id and timestamps are cleared, and the record is marked
            // Deleted and UnSynched, which cuts its link to any cloud copy.
            file.Hash = null;
            file.VersionNumber = default;
            file.CloudId = null;
            file.SynchedAt = null;
            file.ModifiedAt = null;
            file.PersistencyStatus = ManagedFileSystemEntry.ManagedFileSystemEntryPersistencyStatus.Deleted;
            file.SynchronizationStatus = ManagedFileSystemEntry.ManagedFileSystemEntrySynchronizationStatus.UnSynched;

            // Delete Signature File
            var existingSignaturePath = Path.Join(IRuntimeInfo.WorkspacePathS, "Signatures",
                $"{(file.SignatureId ?? file.Id.ToString())}.sig");
            // The signature name uses SignatureId or, if that is null, the record id, e.g. id 42
            // gives Signatures/42.sig under the workspace. A failed delete is only logged, so the
            // reset carries on.
            if (System.IO.File.Exists(existingSignaturePath))
            {
                try
                {
                    System.IO.File.Delete(existingSignaturePath);
                }
                catch (Exception exception)
                {
                    Logger.LogWarning(
                        "Unable to delete old signature file: '{existingSignaturePath}'. Reason: {exceptionMessage}",
                        existingSignaturePath, exception.Message);
                }
            }

            file.SignatureId = null;
            file.SignatureHash = null;

            // Clear Cloud States
            file.CloudVersions?.Clear();

            if (saveChanges)
            {
                // An Id of 0 means the record was never stored, so it is created; otherwise it is
                // updated.
                if (file.Id == 0)
                {
                    await _fileRepository.CreateAsync(file);
                }
                else
                {
                    await _fileRepository.UpdateAsync(file);
                }
            }


            return file;
        }


        public async Task<File?> ProcessActivityExceptionAsync(ActivityException<File> exception)
        {
            var file = exception.Subject;

            Logger.LogError(exception.InnerException, "An exception occurred in activity process;\nDetails:\n{exceptionDetail}", exception);

            // Database errors, non-HTTP errors and HTTP errors without a status code are logged
            // and return the file unchanged, still ensured.
            if (exception.InnerException is System.Data.Common.DbException dbException)
            {
                Logger.LogError(dbException, "File processing failed. File: '{file}'", file);
                return file;
            }
            if (exception.InnerException is not HttpRequestException {StatusCode: { } httpStatusCode})
            {
                Logger.LogError(exception.InnerException, "File processing failed. File: '{file}'", file);
                return file;
            }

            // Only HTTP failures with a status code get here. Both branches mark the file not
            // ensured and return null.
            switch ((int)httpStatusCode)
            {
                // 404 Cloud file not exists
                case 404:

                    /*
                     * This exception error code happens when the file is accessed by any file activity.
                     * Invalidate the local file descriptor immediately
                     *
                     */

                    // Reset File
                    await ResetFileLocallyAsync(file, true);
                    

                    Logger.LogDebug("File not found on the cloud. Local entry invalidated. File: '{file}'", file);
                    break;

                default:
                    Logger.LogError(exception, "File not ensured due the error. File: '{file}'", file);
                    break;
            }

            // Cleared so a later ensure step deals with the file again.
            file.MarkAsNotEnsured();

            return null;
        }

    }

}
