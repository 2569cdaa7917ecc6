/*
 * Checks whether a folder may be put under monitoring and fills in a monitored folder's file
 * counts, sizes and last-modify date. CheckMonitorabilityAsync runs its rejection checks in order
 * and stops at the first match, throwing an exception built by the message factory. It returns
 * true only when every check passes. CalculateMonitoredFolderPropertiesAsync updates the folder
 * object it is given, using the file repository for counts and the folder manager for byte
 * lengths, and logs failures instead of throwing.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.FolderBackup.V2;

public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
{
    /// <summary>
    /// Never returns false: the caller gets either true or an exception.
    /// </summary>
    private async Task<bool> CheckMonitorabilityAsync(string folderPath)
    {
        // A relative path makes the Uri constructor throw before any rule runs; network shares and
        // any drive type other than fixed (removable, optical, network, RAM) are rejected.
        if (new Uri(folderPath).IsUnc || new DriveInfo(Path.GetPathRoot(folderPath)).DriveType != DriveType.Fixed)
            throw Context.MessageFactory.CreateComponentException(this, $"Only local paths are allowed! Rejected path: {folderPath}");

        // Matches only the exact path, ignoring case on Windows and respecting it elsewhere, so a
        // subfolder of a blocked directory passes this check.
        if (_folderConfiguration.BlockedDirectories.FirstOrDefault(p => p.Equals(folderPath, Context.Runtime.CurrentPlatform == Sytetor.Backup.Desktop.Interoperability.Domains.Common.Platform.Windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) is not null)
            throw Context.MessageFactory.CreateComponentException(this, $"The blocked directory cannot be monitored! Path: {folderPath}");
        // User's profile directory
        if (!string.IsNullOrWhiteSpace(Context.Runtime.UserProfilesDirectoryPath) && folderPath.HasRelationTo(Context.Runtime.UserProfilesDirectoryPath, out var fsOwnerRelationship) && fsOwnerRelationship is Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry.FilesystemEntryRelationship.Self or Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry.FilesystemEntryRelationship.Child)
            throw Context.MessageFactory.CreateComponentException(this, $"Monitoring of a user's profile root folder is disallowed! Path: {folderPath}");
        // Organization workspace directory
        if (!string.IsNullOrWhiteSpace(Context.Runtime.OrganizationWorkspacePath) && folderPath.HasRelationTo(Context.Runtime.OrganizationWorkspacePath, out var fsWorkspaceRelationship) && fsWorkspaceRelationship is Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry.FilesystemEntryRelationship.Self or Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry.FilesystemEntryRelationship.GrandParent or Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry.FilesystemEntryRelationship.Parent)
            throw Context.MessageFactory.CreateComponentException(this, $"Monitoring of the workspace directories of {Context.Runtime.Configuration!.OrganizationName} apps is disallowed! Path: {folderPath}");

        // The database backup task list is fetched on every call, so a temp directory added to a
        // backup task is caught straight away.
        var dbBackupTaskListResponse = await _databaseBackupService.GetDatabaseBackupTaskListAsync(this.Context.MessageFactory.CreateServiceRequest(this));
        // Uses the same comparison as the blocked-directory check: on Windows, C:\Temp and c:\temp
        // count as the same directory.
        var dbTempDirectoryComparison = Context.Runtime.CurrentPlatform switch
        {
            Sytetor.Backup.Desktop.Interoperability.Domains.Common.Platform.Windows => StringComparison.OrdinalIgnoreCase,
            _ => StringComparison.Ordinal,
        };

        // Like the blocked list, only an exact match with a task's temp directory is refused.
        if (dbBackupTaskListResponse.Data.FirstOrDefault(p => p.BackupTempDirectory.Equals(folderPath, dbTempDirectoryComparison)) is not null)
            throw Context.MessageFactory.CreateComponentException(this, $"The directory used as the temp directory in the database backup task cannot be monitored! Path: {folderPath}");
        return true;
    }

    /// <summary>
    /// A null folder returns without doing anything or logging.
    /// </summary>
    private async Task CalculateMonitoredFolderPropertiesAsync(MonitoredFolder folder, CancellationToken ct)
    {
        if (folder is null)
            return;

        // If one step throws, properties set before it keep their new values and later ones keep
        // their old values.
        try
        {
            // Files with DeletedAt set are excluded; the second count also needs SynchedAt, so 10
            // live files with 7 synced give 10 and 7.
            folder.TotalFileCount = await _fileRepo.CountAsync(f => f.MonitoredFolderId == folder.Id && f.DeletedAt == null);
            folder.MonitoredFileCount = await _fileRepo.CountAsync(f => f.MonitoredFolderId == folder.Id && f.DeletedAt == null && f.SynchedAt != null);
            // The token reaches only the two length calculations, not the counts or the date sync.
            folder.TotalLength = await _folderManager.CalculateTotalLengthAsync(folder.Id, ct);
            folder.MonitoredLength = await _folderManager.CalculateVersionedLengthAsync(folder.Id, ct);
            await SyncMonitoredFolderLastModifyDate(folder);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Calculation for folder has failed. Folder: {BackupFolderPath}", folder?.Path);
        }
    }
}
