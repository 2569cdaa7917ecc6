using Autofac;
using Microsoft.EntityFrameworkCore;
using Sytetor.Backup.Desktop.FolderBackup.V2;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System.Diagnostics;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;

namespace Sytetor.Backup.Desktop.FolderBackup.Components;

/// <summary>
/// Represents the manager, which is responsible to monitor a file.
/// </summary>
public partial class FileManager : ComponentBase<IFolderBackupContext>, IFileManager, IExceptionProcessor<File>
{
    /// <summary>
    /// Ensures that the specified file is in expected state.
    /// </summary>
    /// <param name="file">The file to ensure.</param>
    /// <returns>The fixed version of file.</returns>
    /// <exception cref="ActivityException"></exception>
    public async Task<File?> EnsureFileAsync(File? file)
    {
        // Return null if the instance is null
        if (file is null || (file!.ManagedType != ManagedFileSystemEntry.ManagedFileSystemEntryType.Backup
                            && file!.ManagedType != ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredChild))
        {
            // Only File and CloudFile entries are handled here.
            return null;
        }

        // Return null if the file is no longer exists
        if (file.DeletedAt is not null && !System.IO.File.Exists(file!.Path))
        {
            // A record marked deleted is dropped only if the file is also gone from disk; a
            // deleted record whose file still exists continues to be ensured.
            return null;
        }

        // Cleared at the start of every pass so only a flag set during this pass is seen
        // afterwards.
        file!.ReEnsureNeeded = false;
        // The counter persists across the recursive retry in the catch block below, capping
        // retries: once it reaches 3, a processed exception no longer triggers another ensure and
        // the record is saved as it stands.
        file!.EnsuresPerformed++;

        if (file!.Parent is null)
        {
            // Get the parent folder here
            file!.Parent = file!.ParentId is not null 
                ? await _folderRepository.GetAsync(file!.ParentId.Value)
                : await _folderRepository.FirstOrDefaultAsync(folder => 
                    EF.Functions.Like(folder.Path, Path.GetDirectoryName(file!.Path)!));
        }

        // Keeps the existing ParentId when the lookup found no parent, so an unresolved parent
        // does not erase the link.
        file!.ParentId = file!.Parent?.Id ?? file!.ParentId;

        // Only ActivityException is caught; any other exception propagates without saving.
        try
        {
            // Re-add the parent folder if it was deleted while the file still exists
            if (file.Exists() && file!.Parent?.DeletedAt is not null &&
                file.ChangeDetectedBy != FilesystemChangeDetectionSource.FilesystemModifyEvent)
            {
                // Resolved lazily from the service scope on first use and cached in the field.
                _folderManager ??= Context.Services.ServiceScope.Resolve<IFolderManagerV2>();
                // A parent deleted while the file still exists is re-added, unless the change came
                // from the watcher.
                file!.Parent = await _folderManager.AddAsync(file!.Parent);
            }

            // Fix taken here
            file = file!.Fix();
            // Never synchronised, or written since the synchronised content was read.
            file.HasPhysicalChanges = file.SynchedAt == null || file.ModifiedAt != System.IO.File.GetLastWriteTime(file.Path);
            // Restricted is sticky and never overridden by the parent. Otherwise the file inherits
            // the parent's status; with no parent it is treated as under a watched parent, and
            // under a watched parent it becomes Ignored when its path matches the ignore rules.
            file!.MonitoringStatus = file.MonitoringStatus == ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Restricted
                ? ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Restricted
                : (file!.Parent?.MonitoringStatus ?? ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored) switch
                {
                    // Case of watched parent
                    ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored =>
                        file!.Path.IsIgnoredFile(true, ignoredFile: true, ignoredFolder: true)
                            ? ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.ExcludedByConfiguration
                            : ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored,

                    // Default case
                    _ => file!.Parent?.MonitoringStatus ?? ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Discovered
                };

            // Re-Assign the managed type here
            file!.ManagedType = file.MonitoringStatus != ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored
                ? ManagedFileSystemEntry.ManagedFileSystemEntryType.Backup
                : ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredChild;

            // Check if the file is watched, and has a cloud backup
            if (file.CloudId is not null &&
                file.MonitoringStatus == ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored)
            {
                // Load the file's cloud information
                await LoadCloudFileAsync(file);

                // Check synchronization status of a deleted or moved file
                if (!file.Restored && (file.CloudLastVersion?.StatusId is FileVersionStatus.Deleted or FileVersionStatus.Moved ||
                                       file.CloudFile?.StatusId is FileVersionStatus.Deleted or FileVersionStatus.Moved))
                {
                    // Reached only when one of the two statuses is Deleted or Moved; both must
                    // agree, e.g. file Deleted with last version Stored is rejected as a critical
                    // mismatch.
                    if (file.CloudLastVersion?.StatusId != file.CloudFile?.StatusId)
                    {
                        throw Context.MessageFactory.CreateActivityException(this,
                            ActivityOrigin.LocalService,
                            ActivityDomain.Synchronization,
                            ActivityCharacteristics.Execute,
                            ActivityExceptionType.Critical,
                            -40900, "",
                            $"Cloud file and last version statuses don't match! File status: {file.CloudFile?.StatusId}, " +
                                             $"Last version status: {file.CloudLastVersion?.StatusId}",
                            null);
                    }
                }

                // Fix the sync-status if the file is in normal version
                if (file.CurrentRecoveryMode is null && file.CloudLastActiveVersion is not null)
                {
                    // Local version number and sync time are taken from the last active cloud
                    // version, so the local record follows the cloud rather than the reverse.
                    file!.VersionNumber = (int)file.CloudLastActiveVersion.VersionNumber;
                    file.SynchedAt = file.CloudLastActiveVersion.VersionDate.ToLocalTime();
                    file = file.Fix();
                }

                // Check last status
                if (!file.Restored && file.CloudLastVersion?.StatusId is FileVersionStatus.Deleted or FileVersionStatus.Moved)
                {
                    // A cloud-side delete or move marks the local record deleted at the cloud
                    // version's date, converted to local time.
                    file!.DeletedAt = file.CloudLastVersion!.VersionDate.ToLocalTime();
                }

                // Check restore point state
                if (file!.CurrentRecoveryMode is null && file.CloudLastVersion?.StatusId == FileVersionStatus.Transmitting &&
                    !file.IsSyncing(out _))
                {
                    // A transmitting last version is tolerated only while this file is itself
                    // syncing; otherwise it is reported as awaiting signature.
                    throw Context.MessageFactory.CreateActivityException(this,
                        ActivityOrigin.LocalService,
                        ActivityDomain.Filesystem,
                        ActivityCharacteristics.Execute,
                        ActivityExceptionType.Domain,
                        40346, "", "Last version is waiting for signature!",
                        null);
                }

                // Check Synchronization status
                if (!file.Restored && file.SynchedAt != null &&  // <- is synchronized atleast one time.
                    file.CloudFile?.StatusId is not FileVersionStatus.Deleted and not FileVersionStatus.Moved &&
                    file.CloudLastBaseVersion?.StatusId != FileVersionStatus.Stored)
                {
                    // A file synced at least once and still live in the cloud must have a stored
                    // base version before it can be ensured.
                    throw Context.MessageFactory.CreateActivityException(this,
                        ActivityOrigin.LocalService,
                        ActivityDomain.Filesystem,
                        ActivityCharacteristics.Execute,
                        ActivityExceptionType.Domain,
                        40356, "", "base is not created yet, install it first.",
                        null);
                }
            }

            // Handle the exceptions here
        }
        catch (ActivityException ex)
        {
            // Process the received exception
            file = await ProcessActivityExceptionAsync(ex.AttachSubject(file));

            // Result in retry if requested
            if (file is not null && file.EnsuresPerformed < 3)
            {
                // Return the ensured file instance
                return await EnsureFileAsync(file);
            }
        }

        // Reached when the exception processor returned null or the retry limit was hit with a
        // null result; nothing is saved then.
        if (file is null)
        {
            return null;
        }

        // Save the file
        var savedFile = file.Id == 0 ? await _fileRepository.CreateAsync(file!) : await _fileRepository.UpdateAsync(file!);

        // Take over the identifier of the saved record
        file.Id = savedFile?.Id ?? file.Id;

        // Register the file as ensured
        file.IsEnsured = true;

        // Return the valid file instance
        return file;
    }
}
