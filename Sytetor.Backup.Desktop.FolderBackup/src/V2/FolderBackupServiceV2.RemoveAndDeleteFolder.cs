/*
 * Provides two ways to take a backed-up folder out of service. RemoveFolderAsync stops watching a
 * folder: it refuses policy folders unless the request sets Persist, unhooks the file system
 * monitor, drops the folder from the in-memory monitored list, cancels any pending work registered
 * under the folder id, and then hands deletion to the folder manager. DeleteFolderAsync instead
 * marks the folder and everything beneath its path as NotUploadedToCloud in storage, then asks the
 * cloud API to delete the folder by its cloud id. Both methods return a boolean service response
 * built through the context's message factory.
 */
using WatcherChangeTypes = Sytetor.Backup.Desktop.Interoperability.Base.FileSystem.Watcher.Model.WatcherChangeTypes;
using TaskBase = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.TaskBase;
using FileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Base.FileSystem.Model.FileSystemEntryType;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;
using ServiceException = Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service.ServiceException;
using IUploadFileApiClient = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients.IUploadFileApiClient;
using ServiceResponseError = Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service.Contracts.ErrorHandling.ServiceResponseError;
using IFileSystemEntryReference = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.IFileSystemEntryReference;
using IIgnoredPathsService = Sytetor.Backup.Desktop.Interoperability.Domains.IgnoredPaths.Service.IIgnoredPathsService;
using CancellationTokenSource = System.Threading.CancellationTokenSource;
using Expression = System.Linq.Expressions.Expression;
using UnfollowFolderApiClient = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients.UnfollowFolderApiClient;
using CloudSynchronizationSubject = Sytetor.Backup.Desktop.Interoperability.Domains.CloudStorage.Model.CloudSynchronizationSubject;
using IMapper = AutoMapper.IMapper;
using ConcurrentDictionary = System.Collections.Concurrent.ConcurrentDictionary<long, System.Threading.CancellationTokenSource>;
using PostFolderResult = Sytetor.Backup.Desktop.Interoperability.Base.Communication.ApiClient.Model.PostFolderResult;
using ApiClientErrorHandler = Sytetor.Backup.Desktop.Interoperability.Base.Communication.ApiClient.ApiClientErrorHandler;
using EntityNotFoundException = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.EntityNotFoundException;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Base = Sytetor.Backup.Desktop.Interoperability.Base;

namespace Sytetor.Backup.Desktop.FolderBackup.V2
{
    using Autofac;
    using Base.Encapsulation.Service;
    using Base.Error;
    using Base.FileSystem;
    using Base.Interaction.Message;
    using Base.Repository;
    using Communication.ApiClients;
    using Dataflow;
    using DataAccess;
    using FileSystem;
    using FilesBackup.Model;
    using IgnoredPaths.Schema;
    using Interoperability.Domains.Communication;
    using Interoperability.Domains.FileSystem.Model;
    using Interoperability.Domains.FolderBackup.Context;
    using Interoperability.Domains.FolderBackup.Model;
    using Interoperability.Domains.FolderBackup.Service;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.Extensions.Logging;
    using Model;
    using System;
    using Model.FolderBackup.Request;
    using Model.FolderBackup.Response;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using ManagedFileSystemEntryMonitorErrors = FileSystem.ManagedFileSystemEntryMonitorErrors;
    using ManagedFileSystemEntryMonitorResponse = FileSystem.ManagedFileSystemEntryMonitorResponse;

    public partial class FolderBackupServiceV2 : Interoperability.Base.Encapsulation.Service.ServiceBase<IFolderBackupContext>, IFolderBackupService
    {
        public async Task<IServiceResponse<bool>> RemoveFolderAsync(IServiceRequest<RemoveFolderRequest> request)
        {
            var folder = await _folderRepo.GetAsync(request.Data.FolderId);

            // A policy folder can only be removed when Persist is set. Otherwise the method
            // returns false and leaves monitoring, the in-memory list and storage untouched.
            if (folder.IsPolicyFolder && !request.Data.Persist)
            {
                Logger.LogDebug("Policy folder cannot be removed by user! Path: {folderPath}", folder.Path);
                return Context.MessageFactory.CreateServiceResponse(this, false);
            }

            _fsMonitor.StopMonitoringFolder(folder);

            // Entries are matched by Path rather than by id, so every entry with this path is
            // removed, including duplicates.
            _monitoredFolders.RemoveAll(x => x.Path == folder.Path);

            // TryRemove takes the source out of the shared dictionary in one step, so only the
            // caller that actually removes it goes on to cancel and dispose it. If no source is
            // registered for the id, this step is skipped.
            if (_cancellationData.TryRemove(folder.Id, out var cst))
            {
                cst.Cancel();
                cst.Dispose();
            }

            // The RemoveFromCloud flag and the request's cancellation token are passed through
            // unchanged, so the manager decides what happens in the cloud.
            await _folderManager.DeleteAsync(folder, request.Data.RemoveFromCloud, request.CancellationToken);

            Logger.LogDebug("Folder monitoring has been stopped. Folder: {folderPath}", folder.Path);
            return Context.MessageFactory.CreateServiceResponse(this, true);
        }

        public async Task<IServiceResponse<bool>> DeleteFolderAsync(IServiceRequest<long> request)
        {
            #region command & data
            var folderId = request.Data;
            var isSuccess = false;
            #endregion

            var folder = await _folderRepo.GetAsync(folderId);

            // A missing folder, or one already NotUploadedToCloud, goes straight to the response
            // with isSuccess still false. Repeating the call for the same id therefore returns
            // false.
            if (folder == null || folder.MonitoringStatus == ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.NotUploadedToCloud)
                goto endpoint;

            // A root folder has no ParentId, so parentFolder stays null and the check below is
            // false.
            var parentFolder = folder.ParentId.HasValue ? await _folderRepo.GetAsync(folder.ParentId.Value) : null;
            // A child of a folder that is already excluded from the cloud is rejected with false;
            // the parent has to be included again first.
            if (parentFolder?.MonitoringStatus == ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.NotUploadedToCloud)
            {
                Logger.LogDebug("You have to include parent folder first for path  : {folderPath}", folder.Path);
                goto endpoint;
            }

            // With the trailing separator, the string C:\Data\ is a prefix of C:\Data\Sub but not
            // of C:\Data2. This keeps descendants apart from sibling folders whose names start the
            // same way.
            var path = folder.Path + Path.DirectorySeparatorChar;
            await ChangeFoldersStatus(path, ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.NotUploadedToCloud);
            await ChangeFilesStatus(path, ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.NotUploadedToCloud);

            // The folder's own status is stored only after its nested folders and files have been
            // updated.
            folder.MonitoringStatus = ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.NotUploadedToCloud;
            await _folderRepo.UpdateAsync(folder);

            // Success is recorded as soon as the local statuses are stored, before the cloud
            // request is sent.
            isSuccess = true;

            // Send a request to the Cloud Api to delete a folder.
            Logger.LogDebug("Deleting {folderName} is synching to Cloud...", folder.Name);
            // A folder without a CloudId is sent to the API with the value 0.
            await _unfollowFolderApiClient.DeleteAsync(folder.CloudId.GetValueOrDefault(0L));
            Logger.LogDebug("Deleting {folderName} synched to Cloud...", folder.Name);

        #region Communication Points
        // Every early exit and the normal path share this single return, which reports whatever
        // isSuccess holds at that point.
        endpoint:
            return Context.MessageFactory.CreateServiceResponse(this, isSuccess);
            #endregion
        }
    }
}
