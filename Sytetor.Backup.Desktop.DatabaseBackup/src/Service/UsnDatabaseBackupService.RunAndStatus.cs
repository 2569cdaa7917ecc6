/*
 * Runs, cancels and reports on database backup tasks, with each public method's body wrapped in
 * TryServiceResponseAsync to produce a service response. A run loads the task, verifies the
 * current installation, asks the scheduler to start the task now, and then waits for a matching
 * entry to appear in the shared run bag. Only failures after the scheduler call are caught: they
 * mark the task as failed, save it, re-check the overall status and are then rethrown. The query
 * methods read tasks and items through the task manager and map them to status or version models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using AutoMapper;
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Service;

public partial class UsnDatabaseBackupService : ServiceBase<IDatabaseBackupContext>, IUsnDatabaseBackupService
{
    /// <inheritdoc/>
    public async Task<IServiceResponse<bool>> RunUsnDatabaseBackupTaskAsync(IServiceRequest<long> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            // An unknown id throws here, before any state changes.
            var databaseBackupTask = await _taskManager.GetDatabaseBackupTaskAsync(request.Data) ?? throw Context.MessageFactory.CreateComponentException(this,
                $"Database backup task not found!! Id: {request.Data}");

            // Resolved from the service scope on first use and kept in the field, so later runs
            // reuse the same instance.
            _installationService ??= Context.Services.ServiceScope.Resolve<IInstallationService>();

            // The installation check must return a successful true result. Because it sits outside
            // the try block, a failure here does not mark the task as failed.
            var verificationResponse = (await _installationService.VerifyCurrentInstallationAsync(Context.MessageFactory.CreateServiceRequest(this)))
                .ThrowIfFailedOrNot(true, "Invalid response!");

            try
            {
                // Captured before the task is triggered so that only run entries dated at or after
                // this moment count. An entry left in the bag from an earlier run of the same
                // task, dated before this time, is ignored.
                var taskExecutionTimeOfInterest = DateTime.Now;
                var scheduleDatabaseBackupTaskExecutionResponse = await _taskSchedulingService.ExecuteScheduledTaskNowAsync(
                    request.Reuse(databaseBackupTask.Task));

                // A failed response and a successful response carrying false are both treated as
                // failure, and the response's exception is passed on as the inner cause.
                if (!scheduleDatabaseBackupTaskExecutionResponse.IsSuccessful || !scheduleDatabaseBackupTaskExecutionResponse.Data)
                {
                    throw Context.MessageFactory.CreateComponentException(this,
                        $"Database backup task execution failed! Id: {databaseBackupTask.Id}", scheduleDatabaseBackupTaskExecutionResponse.Exception);
                }

                // Watches the bag for the first entry whose Data id equals this task's id and
                // whose date is not earlier than the trigger time. It waits up to ten minutes for
                // that entry to appear.
                var isDatabaseBackupTaskRunSuccessful = _databaseBackupTaskRunBag.Watch(subject => subject.FirstOrDefault(activityOutput => activityOutput.Data?.Id == databaseBackupTask.Id && activityOutput.Date >= taskExecutionTimeOfInterest))
                    .WaitForNotNullValue(options => options.Timeout = TimeSpan.FromMinutes(10));

                // A null result here means no matching entry arrived within the timeout.
                isDatabaseBackupTaskRunSuccessful.ThrowIfNull($"Database backup task execution failed! Timeout. Database Backup Task Id: {databaseBackupTask.Id}");
                isDatabaseBackupTaskRunSuccessful.ThrowIfFailedOrNull($"Database backup task execution failed! Unsuccessful. Database Backup Task Id: {databaseBackupTask.Id}");

                if (isDatabaseBackupTaskRunSuccessful == null || !isDatabaseBackupTaskRunSuccessful.IsSuccessful)
                {
                    throw isDatabaseBackupTaskRunSuccessful?.Exception ?? Context.MessageFactory.CreateComponentException(this,
                        $"Database backup task execution failed! Id: {databaseBackupTask.Id}");
                }

                // Removes the entry matched above from the bag after a successful run.
                _databaseBackupTaskRunBag.Remove(isDatabaseBackupTaskRunSuccessful);

                // Always true at this point, because a false result was rejected above.
                return scheduleDatabaseBackupTaskExecutionResponse.Data;
            }
            catch (Exception)
            {
                // Both the status id and the status object are set to the failed lookup value
                // before the task is saved.
                databaseBackupTask.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusFailed.Id;
                databaseBackupTask.StatusType = Context.Data.Lookup.DatabaseBackupStatusFailed;

                // The failed task is stored first, and then the overall status is checked for the
                // same task id.
                await _taskManager.UpdateDatabaseBackupTaskAsync(databaseBackupTask, true, true);
                await _taskManager.CheckOverallTaskStatusAsync(databaseBackupTask.Id);

                // Rethrows the original exception so that TryServiceResponseAsync receives it
                // after the failed state has been recorded.
                throw;
            }
        });
    }

    /// <inheritdoc/>
    public async Task<IServiceResponse<bool>> CancelUsnDatabaseBackupTaskAsync(IServiceRequest<long> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            // The looked-up task is handed straight to the task runner, whose result becomes the
            // response data.
            var databaseBackupTask = await _taskManager.GetDatabaseBackupTaskAsync(request.Data);

            return await _taskRunner.CancelDatabaseBackupTaskAsync(databaseBackupTask!);
        });
    }

    /// <inheritdoc/>
    public async Task<IServiceResponse<PaginationResponse<DatabaseBackupItemStatusInfo>>> GetUsnDatabaseBackupTaskHistoryAsync(
        IServiceRequest<DatabaseBackupTaskHistoryRequest> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            // Reads one page of item history for the given task, using the caller's pagination
            // request.
            var usnDatabaseBackupItemsHistory = await _taskManager.GetDatabaseBackupItemsHistoryAsync(
                request.Data.DatabaseBackupTaskId,
                request.Data.PaginationRequest);

            // Maps the whole page object to a page of status info models.
            return Context.Mapper.Map<PaginationResponse<DatabaseBackupItemStatusInfo>>(usnDatabaseBackupItemsHistory);
        });
    }

    /// <inheritdoc/>
    public async Task<IServiceResponse<IEnumerable<DatabaseBackupItemStatusInfo>>> GetUsnDatabaseBackupItemsStatusAsync(IServiceRequest<long?> request)
    {
        return await TryServiceResponseAsync(async () =>
        {

            var databaseBackupItems = new List<DatabaseBackupItem>();

            // A positive id names a task: the enabled items of that task. A value of zero or below,
            // or no value, means every enabled item of every task.
            var databaseBackupTaskIds = request.Data > 0
                ? [request.Data]
                : (await _taskManager.GetDatabaseBackupTasksAsync()).Select(task => (long?)task.Id).ToList();

            // Runs one item query per task id and keeps only items with backup enabled.
            foreach (var databaseBackupTaskId in databaseBackupTaskIds)
            {
                databaseBackupItems.AddRange((await _taskManager.GetDatabaseBackupItemsAsync(databaseBackupTaskId)).Where(item => item.IsBackupEnabled));
            }

            // Maps each item to a status info model and drops any null mapping results.
            var response = databaseBackupItems.Select(databaseBackupItem =>
            {
                return Context.Mapper.Map<DatabaseBackupItemStatusInfo>(databaseBackupItem);
            })
            .Where(statusInfo => statusInfo != null)
            .ToList();


            return response;
        });
    }

    /// <inheritdoc/>
    public async Task<IServiceResponse<IEnumerable<FileVersion>>> GetUsnDatabaseBackupItemVersionListAsync(IServiceRequest<long> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            // Loads the item through the task manager's cloud lookup.
            var databaseBackupItem = await _taskManager.GetDatabaseBackupItemFromCloudAsync(request.Data);
            // Passes -1 as the file id when the item has no cloud file.
            var cloudFileVersionsResponse = await _usnFileApiClient.GetFileVersionsAsync((databaseBackupItem.CloudFile?.Id ?? -1));
            // Keeps only the versions whose status id is 2.
            var cloudFileVersions = cloudFileVersionsResponse.Where(version => version.StatusId == 2);

            // If no version passes the filter, an exception is thrown instead of returning an
            // empty list.
            if (!cloudFileVersions.Any())
            {
                throw Context.MessageFactory.CreateComponentException(this, "Database is not backed up to the cloud yet!");
            }

            return Context.Mapper.Map<IEnumerable<FileVersion>>(cloudFileVersions);
        });
    }
}
