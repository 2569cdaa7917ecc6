/*
 * Exposes the backup service's lifecycle and query operations: stopping and starting its event
 * consumers, and answering requests against the backup tasks held in
 * Context.DatabaseBackupContext. Both start paths run the request-taking StartEventAsync overload
 * first, then start the application status consumer only if it is not already started. StopAsync
 * halts the scheduling and download consumers, empties the download queue, then reports task
 * status, leaving the application status consumer running. The three ExecuteAsync overloads are
 * chosen by payload type: list every task, test whether an identity exists, or look up one task
 * and optionally update it.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Service
{
    public partial class DatabaseBackupService
    {
        public async Task<bool> StopAsync(IServiceRequest request)
        {
            await _taskSchedulingConsumer.StopAsync();
            await _downloadEventConsumer.StopAsync();
            // Cleared after both consumers have stopped, so the queue ends empty even if a
            // consumer added to it while stopping.
            _downloadQueue.Clear();
            Logger.LogDebug($"Database backup service is stopped..");
            // The return value comes from the task status check, not from the stop calls
            // themselves.
            return await GetDatabaseBackupTaskStatus(request);
        }

        public async Task<bool> StartAsync(IServiceRequest request)
        {
            // Runs the overload that takes the caller's request; this method never returns false
            // itself.
            await StartEventAsync(request);

            // Skipping an already started consumer keeps repeated start calls from subscribing the
            // status handler a second time.
            if (_applicationStatusChangeConsumer.Status is not ComponentStatus.Started)
            {
                await _applicationStatusChangeConsumer.StartAsync(ApplicationStatusChangedEvent.TopicKey.ToString(), parallelCount: 1, onEventConsumed: OnApplicationStatusChangedEventConsumed);
            }

            return true;
        }

        /// <summary>
        /// Parameterless entry point: builds its own request through GetRequestAsync and returns
        /// the same start sequence wrapped in a service response.
        /// </summary>
        public async Task<IServiceResponse<bool>> StartEventAsync()
        {
            return await TryServiceResponseAsync(async () =>
            {
                await StartEventAsync(request: await GetRequestAsync());

                if (_applicationStatusChangeConsumer.Status is not ComponentStatus.Started)
                {
                    await _applicationStatusChangeConsumer.StartAsync(ApplicationStatusChangedEvent.TopicKey.ToString(), parallelCount: 1, onEventConsumed: OnApplicationStatusChangedEventConsumed);
                }

                return true;
            }, default);
        }

        public async Task<IServiceResponse<IEnumerable<DatabaseBackupItemInfo>>> ExecuteAsync(IServiceRequest<DatabaseConnectionInfo> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                return await Task.Run(() =>
                {
                    // Select is deferred, so CheckDownloaded and DateTime.Now are evaluated once
                    // for Any() and again each time the caller enumerates the returned sequence.
                    var taskList = Context.DatabaseBackupContext.DatabaseBackupTasks
                    .Select(task => new DatabaseBackupItemInfo()
                    {
                        DatabaseName = task.DatabaseName,
                        BakPath = task.LocalBackupPath,
                        IsActive = task.IsTaskActive,
                        IsDownloaded = CheckDownloaded(task.LocalBackupPath),
                        LastDownloadingDate = DateTime.Now,
                        Size = task.DatabaseBackupInfo.Size
                    });

                    // With no tasks the response carries null rather than an empty sequence, so
                    // callers must check for null before enumerating.
                    return taskList.Any() is true ? taskList : null;
                });
            }, default);
        }

        public async Task<IServiceResponse<bool>> ExecuteAsync(IServiceRequest<long> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                return await Task.Run(() =>
                {
                    var taskList = Context.DatabaseBackupContext.DatabaseBackupTasks;

                    // True when at least one task has the given identity; with no tasks the answer
                    // is false.
                    return taskList.Any(x => x.Identity == request.Payload);
                });
                
            }, default);
        }

        public async Task<IServiceResponse<DatabaseBackupTaskInfo>> ExecuteAsync(IServiceRequest<DatabaseBackupTaskUpdateRequestData> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                if (request.Payload is not null)
                {
                    // FirstOrDefault gives null when no task matches, which the check below
                    // handles despite the null-forgiving operator.
                    DatabaseBackupTask task = Context.DatabaseBackupContext.DatabaseBackupTasks.FirstOrDefault(x => x.Identity == request.Payload.Identity)!;

                    if (task is not null)
                    {
                        // With Update false the call is a read-only lookup that only fills the
                        // returned info from the stored task.
                        if (request.Payload.Update)
                        {
                            // Only these six fields are overwritten; Identity, the connection and
                            // the backup and download info are left as stored.
                            task.DatabaseName = request.Payload.DatabaseName;
                            task.DatabaseType = request.Payload.DatabaseType;
                            task.RemoteBackupPath = request.Payload.RemoteBackupPath;
                            task.ZipLocalBackupPath = request.Payload.ZipLocalBackupPath;
                            task.LocalBackupPath = request.Payload.LocalBackupPath;
                            task.IsTaskActive = request.Payload.IsTaskActive;
                        }

                        // Copied whether or not an update happened, so the info always reflects
                        // the task's current state, including any values just written.
                        request.Payload.DatabaseBackupTaskInfo.Identity = task.Identity;
                        request.Payload.DatabaseBackupTaskInfo.ConnectionUniqueKey = task.ConnectionString.UniqueKey;
                        request.Payload.DatabaseBackupTaskInfo.DatabaseName = task.DatabaseName;
                        request.Payload.DatabaseBackupTaskInfo.DatabaseType = task.DatabaseType;
                        request.Payload.DatabaseBackupTaskInfo.RemoteBackupPath = task.RemoteBackupPath;
                        request.Payload.DatabaseBackupTaskInfo.ZipLocalBackupPath = task.ZipLocalBackupPath;
                        request.Payload.DatabaseBackupTaskInfo.LocalBackupPath = task.LocalBackupPath;
                        request.Payload.DatabaseBackupTaskInfo.TaskActive = task.IsTaskActive;
                        request.Payload.DatabaseBackupTaskInfo.BackupInfo = task.DatabaseBackupInfo;
                        request.Payload.DatabaseBackupTaskInfo.DownloadInfo = task.DatabaseDownloadInfo;
                    }
                }

                // If no task matched, the info object is returned exactly as the caller supplied
                // it.
                return request.Payload!.DatabaseBackupTaskInfo;
            }, default);
        }
    }
}
