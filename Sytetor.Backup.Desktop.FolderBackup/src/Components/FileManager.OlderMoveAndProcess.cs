/*
 * Moves a local file record into another folder through the cloud file API, and picks a recovery
 * action for a file-related activity exception based on its error code or message. MoveAsync calls
 * the cloud first and changes and saves the local record only after the cloud returns a file, so a
 * failed move leaves the record as it was. ProcessAsync may re-ensure the file, then walks an
 * if/else chain where the first match wins. It returns either the file to carry on with or null,
 * meaning the current operation should stop.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;

namespace Sytetor.Backup.Desktop.FolderBackup.Components;

public partial class FileManager : ComponentBase<IFolderBackupContext>,
    IFileManager,
    IExceptionProcessor<File>
{
    /// <summary>
    /// Both file.CloudId and destinationFolder.CloudId must be set, since .Value on an empty
    /// nullable throws InvalidOperationException. A null result from the API returns false and
    /// changes nothing locally.
    /// </summary>
    public async Task<bool> MoveAsync(File file, Folder destinationFolder, bool activateFile)
    {
        var cloudFile = await _fileApi.MoveFileAsync(file, file.CloudId!.Value, destinationFolder.CloudId!.Value, activateFile);
        
        if (cloudFile is not null)
        {
            // Path.Join adds a separator only when needed, so destination "Backup" and name
            // "a.txt" become "Backup", a separator, then "a.txt".
            file.Path = Path.Join(destinationFolder.Path, file.Name);
            // Clearing DeletedAt makes the moved record count as not deleted, even if it was
            // marked deleted before.
            file.DeletedAt = null;
            file.Parent = destinationFolder;

            await _fileRepository.UpdateAsync(file);

            // The cloud folder is fetched only for the debug message below. The lookup is skipped
            // when the file has no cloud file or no FolderId.
            var newCloudFolder = file.CloudFile?.FolderId is not null
                ? await _folderApi.GetCloudFolderAsync(destinationFolder, file.CloudFile.FolderId)
                : null;
            
            Logger.LogDebug(
                "File moved. \n\tLocal file: '{file}', \n\tLocal folder: '{fileParent}', " +
                "\n\tCloud file: '{fileCloudFileId}-{fileCloudFilePath}|FolderId:{fileCloudFileFolderId}' " +
                "\n\tCurrent cloud folder: '{currentCloudFolderId}-{currentCloudFolderPath}' " +
                "\n\tTarget cloud folder: '{fileParentCloudFolderId}-{fileParentCloudFolderPath}'", 
                file, file.Parent,
                file.CloudFile?.Id, file.CloudFile?.Path, file.CloudFile?.FolderId,
                newCloudFolder?.Id, newCloudFolder?.Path,
                file.Parent?.CloudFolder?.Id, file.Parent?.CloudFolder?.Path);
            return true;
        }

        return false;
    }

    /// <summary>
    /// originalFile keeps the exception's subject so its ensure count and change source can be
    /// copied back if a branch swaps in another object.
    /// </summary>
    public async Task<File?> ProcessAsync(ActivityException<File> exception)
    {
        var effectiveFile = exception.Subject;
        var originalFile = effectiveFile;

        if (effectiveFile is not null)
        {
            #region Checks

            // IsEnsured is reset before EnsureFileAsync, and the working file becomes whatever
            // that call returns.
            if (effectiveFile.ReEnsureNeeded)
            {
                effectiveFile.IsEnsured = false;
                effectiveFile = await EnsureFileAsync(effectiveFile);
            }

            if (exception.ErrorCode == 40401 ||
                exception.Type == ActivityExceptionType.NotFound ||
                exception.Type == ActivityExceptionType.JudgmentalUnprocessable)
            {
                // Recovery starts from exception.Subject rather than the re-ensured copy. If the
                // exception message is blank, a fixed reason is passed instead.
                effectiveFile = await RecoverAsync(exception.Subject,
                    !string.IsNullOrWhiteSpace(exception.Message) ? exception.Message : "last version is not downloadable.");
            }
            else if (exception.ErrorCode == -40346 || exception.ErrorCode == 40346 ||
                     exception.ErrorCode == 40347 || exception.ErrorCode == 40348 ||
                     exception.ErrorCode == 40356)
            {
                // For these codes the file switches to Rebase recovery and loses its sync
                // timestamp, then flows through the final steps and is returned.
                effectiveFile.CurrentRecoveryMode = FileRecoveryMode.Rebase;
                effectiveFile.SynchedAt = null;
                Logger.LogDebug(
                    $"Resetting SynchedAt info of file: '{{file}}'. Case: Cloud-side base not found or not uploaded!",
                    effectiveFile);
            }
            else if (exception.ErrorCode == 40350)
            {
                Logger.LogDebug(
                    $"Waiting for cloud-side changes to take place: '{{file}}'. Case: Cloud-error > no uploadable version found!",
                    effectiveFile);
                // This fixed 15-second wait holds up the whole call before the cloud definitions
                // are read again.
                await Task.Delay(TimeSpan.FromSeconds(15));
                Logger.LogDebug($"Reading cloud definitions of the file: '{{file}}'.", effectiveFile);
                await LoadCloudFileAsync(effectiveFile);
            }
            else if (exception.ErrorCode == 40351)
            {
            }
            else if (exception.ErrorCode == 40306 || exception.Message == "The Status Is Not a Viewable")
            {
                // With code 40306, a file that still exists locally is recovered. Otherwise it is
                // deleted from local with the flag set to true, and null is returned.
                if (effectiveFile.Exists())
                {
                    effectiveFile = await RecoverAsync(exception.Subject,
                        !string.IsNullOrWhiteSpace(exception.Message)
                            ? exception.Message
                            : "The Status Is Not a Viewable");
                }
                else
                {
                    await DeleteFromLocalAsync(effectiveFile, true);
                    Logger.LogDebug(
                        $"Hard-deleting file:'{{file}}'. Case: File is fully deleted cloud-side and doesn't exists locally!",
                        effectiveFile);
                    effectiveFile = null;
                }
            }
            else if (exception.ErrorCode == 40308 || exception.Message == "The Status Is Not a Deletable")
            {
                // The file is deleted locally with the flag set to false. It is still returned,
                // not nulled, so the final steps run on it.
                await DeleteFromLocalAsync(effectiveFile, false);
                Logger.LogDebug(
                    $"Cloud-side 'The Status Is Not a Deletable' exception is ignored and the file is deleted locally : '{{file}}'.",
                    effectiveFile);
            }
            else if (exception.ErrorCode == 40309)
            {
            }
            else if (exception.ErrorCode is -40402 or -40401 ||
                     exception.Message.Trim().StartsWith("The selected folder id is invalid"))
            {
                // Returning null tells the caller to cancel the current file operation.
                Logger.LogDebug(
                    $"Current file operation is suggested to be cancelled. File:'{{file}}'. Case: {{exceptionMessage}}",
                    effectiveFile, exception.Message);
                effectiveFile = null;
            }
            else if (exception.ErrorCode == -40900)
            {
                // Once EnsuresPerformed exceeds 3 (so 4 or more), the file is dropped. Otherwise a
                // restore is tried on the cloud file or on its last version when that one's
                // StatusId is 5. If neither has StatusId 5, the file is returned unchanged.
                if (effectiveFile.EnsuresPerformed > 3)
                {
                    Logger.LogError($"File sync denied! {exception.Message} File: {effectiveFile}");
                    effectiveFile = null;
                }
                else if (effectiveFile.CloudFile?.StatusId == 5)
                {
                    effectiveFile = await RestoreAsync(effectiveFile);
                }
                else if (effectiveFile.CloudLastVersion?.StatusId == 5)
                {
                    effectiveFile = await RestoreVersionAsync(effectiveFile, effectiveFile.CloudLastVersion);
                }
            }

            #endregion

            if (effectiveFile is not null)
            {
                // The higher count is kept so the ensure counter never drops when a branch returns
                // a new object. For example, original 2 and recovered 0 give 2.
                effectiveFile.EnsuresPerformed = Math.Max(originalFile?.EnsuresPerformed ?? (byte)0,
                    effectiveFile.EnsuresPerformed);
                effectiveFile.ChangeDetectedBy = originalFile.ChangeDetectedBy;

                // The replacement may itself need ensuring, so EnsureFileAsync can run a second
                // time here.
                if (effectiveFile.ReEnsureNeeded) effectiveFile = await EnsureFileAsync(effectiveFile);
            }

            return effectiveFile;
        }

        // This line is reached only when the subject is null, so the method returns null.
        return effectiveFile;
    }
}
