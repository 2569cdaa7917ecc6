/*
 * Decides whether a folder path may be monitored and fills in a monitored folder's statistics.
 * ValidateMonitoredFolderPath runs its checks in a fixed order: local fixed drive, blocked
 * directories, user profiles directory, organization workspace, then database backup temp
 * directories fetched from the database backup service. Any failed check throws a component
 * exception. CalculateMonitoredFolderStatisticsAsync writes counts from the file repository and
 * lengths from the folder manager onto the given folder, and logs failures instead of rethrowing
 * them.
 */
using System;
using System.IO;
using Autofac;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Sytetor.Backup.Desktop.Interoperability.Base; 
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Event;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Utility;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Factory;
using AutoMapper.QueryableExtensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using FileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry;

namespace Sytetor.Backup.Desktop.FolderBackup.V2
{      
    public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
    {
        #region Private Methods

        /// <summary>
        /// Either throws or returns true; no path in this method returns false, so callers learn of
        /// a rejection only through the exception.
        /// </summary>
        private async Task<bool> ValidateMonitoredFolderPath(string folderPath)
        {
            // Only local and fixed drive paths are allowed
            if (new Uri(folderPath).IsUnc || new DriveInfo(Path.GetPathRoot(folderPath)).DriveType != DriveType.Fixed)
            {
                // A UNC path, or any drive whose type is not Fixed, such as removable or network,
                // stops validation here before the configuration or any service is consulted.
                throw ((Context.MessageFactory.CreateComponentException(this, "Only local paths are allowed! Rejected path: " + folderPath)));
            }

            // Reads the service's shared folder configuration, so the blocked list is whatever
            // that field holds when validation runs.
            FolderConfiguration? config = this._folderConfiguration;
                
            // Blocked folders must not be monitored 
            if (config.BlockedDirectories.FirstOrDefault(d => d.Equals(folderPath, Context.Runtime.CurrentPlatform == Platform.Windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) != null)
            {
                throw Context.MessageFactory.CreateComponentException(this, "The blocked directory cannot be monitored! Path: " + folderPath);
            }

            // Disallow monitoring of the folders of roaming user profiles
            if (!string.IsNullOrWhiteSpace(Context.Runtime.UserProfilesDirectoryPath)
                && folderPath.HasRelationTo(Context.Runtime.UserProfilesDirectoryPath, out FileSystemEntry.FilesystemEntryRelationship filesystemEntryRelationship))
            {
                // Only the PassThrough and Sibling relationships to the user profiles directory
                // are rejected; any other relationship reported by HasRelationTo lets validation
                // continue.
                if (filesystemEntryRelationship == FileSystemEntry.FilesystemEntryRelationship.PassThrough ||
                    filesystemEntryRelationship == FileSystemEntry.FilesystemEntryRelationship.Sibling)
                {
                    throw Context.MessageFactory.CreateComponentException(this, "Monitoring of a user's profile root folder is disallowed! Path: " + folderPath);
                }
            }

            // Disallow monitoring of the organization's workspace directories
            if (!string.IsNullOrWhiteSpace(Context.Runtime.OrganizationWorkspacePath)
                && folderPath.HasRelationTo(Context.Runtime.OrganizationWorkspacePath, out FileSystemEntry.FilesystemEntryRelationship workspaceRelationType))
            {
                // The workspace check rejects three relationships, PassThrough, Child and Equal,
                // which is more than the user profiles check rejects.
                if (workspaceRelationType == FileSystemEntry.FilesystemEntryRelationship.PassThrough ||
                    workspaceRelationType == FileSystemEntry.FilesystemEntryRelationship.Child ||
                    workspaceRelationType == FileSystemEntry.FilesystemEntryRelationship.Equal)
                {
                    throw Context.MessageFactory.CreateComponentException(this, 
                        $"Monitoring of the workspace directories of {Context.Runtime.Configuration.OrganizationName} apps is disallowed! Path: {folderPath}");
                }
            }

            // Get the database backup tasks from the database backup service
            // If folderPath is used as the temp directory of any task, throw an exception
            IServiceRequest databaseBackupServiceRequest = Context.MessageFactory.CreateServiceRequest(this);

            // This is the only awaited call in validation, so every earlier check runs without
            // touching the database backup service.
            IServiceResponse<IEnumerable<DatabaseBackupTask>> databaseBackupTaskList = await this._databaseBackupService.GetDatabaseBackupTaskListAsync(databaseBackupServiceRequest);

            // On Windows "C:\Temp" and "c:\temp" compare equal; on other platforms they differ.
            // The blocked directory check applies the same rule.
            StringComparison stringComparison = Context.Runtime.CurrentPlatform == Platform.Windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            
            // A path is rejected only when its whole string equals a task's temp directory path,
            // so a subfolder of that directory does not match here.
            if (databaseBackupTaskList.Data.FirstOrDefault(task => folderPath.Equals(task.DatabaseSideTempDirectoryPath, stringComparison)) != null)
            {
                throw Context.MessageFactory.CreateComponentException(this,
                    "The directory used as the temp directory in the database backup task cannot be monitored! Path: " + folderPath);
            }

            return true;
        }

        /// <summary>
        /// The statistics are written onto the passed folder object rather than returned.
        /// </summary>
        private async Task CalculateMonitoredFolderStatisticsAsync(MonitoredFolder folder, CancellationToken ct)
        {
            // A null folder is ignored without logging.
            if (folder == null)
            {
                return;
            }

            try
            {
                // Files with DeletedAt set are left out of both counts.
                folder.TotalFileCount = await this._fileRepo.CountAsync(f => f.MonitoredFolderId == folder.Id && f.DeletedAt == null);

                // A file counts as monitored only once SynchedAt is set, in addition to the
                // conditions of the total count.
                folder.MonitoredFileCount = await this._fileRepo.CountAsync(f => f.MonitoredFolderId == folder.Id && f.DeletedAt == null && f.SynchedAt != null);

                folder.TotalLength = await this._folderManager.CalculateTotalLengthAsync(folder.Id, ct);

                folder.MonitoredLength = await this._folderManager.CalculateVersionedLengthAsync(folder.Id, ct);

                // Runs after the four statistics are assigned, so a failure here still leaves them
                // set on the folder.
                await this.SyncMonitoredFolderLastModifyDate(folder);
            }
            catch (Exception ex)
            {
                // Properties assigned before the failing step keep their new values. For example,
                // if the length calculation throws, both file counts are already updated while the
                // lengths keep their previous values.
                Logger.LogError(ex, "Calculation for folder has failed. Folder: {BackupFolderPath}", folder?.Path);
            }
        }
        
        #endregion
        /// <summary>
        /// Builds a service request from this service's message factory and passes it, with the
        /// retention days unchanged, to the overload that takes a request.
        /// </summary>
        public async Task<IServiceResponse<IEnumerable<DeletedFolderInfo>>> GetDeletedFoldersBasedOnRetentionPeriodAsync(int retentionDays)
        {
            IServiceRequest serviceRequest = this.Context.MessageFactory.CreateServiceRequest(this);

            return await this.GetDeletedFoldersBasedOnRetentionPeriodAsync(serviceRequest, retentionDays);
        }
    }
}
