/*
 * Runs a database backup task on demand and reports its item history and upload progress.
 * ExecuteBackupAsync loads the task, verifies the installation, and triggers the linked scheduled
 * task. It then waits on the shared run bag for a run result for this task dated at or after the
 * trigger, and takes that entry out of the bag. If anything fails after verification, the task is
 * marked failed, the overall status is rechecked and the exception is rethrown. The history and
 * progress methods map task-manager records into status info, and progress adds uploaded byte
 * counts per file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Sytetor.Backup.Desktop.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Service
{
    public partial class UsnDatabaseBackupService : ServiceBase<IDatabaseBackupContext>, IUsnDatabaseBackupService
    {
        public async Task<bool> ExecuteBackupAsync(IServiceRequest<long> request)
        {
            bool result;

            // request.Data is the backup task id, and a missing task throws before the
            // installation is checked.
            var databaseBackupTask = await _taskManager.GetDatabaseBackupTaskAsync(request.Data);

            if (databaseBackupTask == null) throw Context.MessageFactory.CreateComponentException(this, $"Database backup task not found!! Id: {request.Data}");

            // Verify the current installation
            _installationService = _installationService ?? Context.Services.ServiceScope.Resolve<IInstallationService>();

            // This verification sits outside the try block, so a failure here throws without
            // marking the backup task as failed.
            var verificationOutput = await _installationService.VerifyCurrentInstallationAsync(Context.MessageFactory.CreateServiceRequest(this));
            verificationOutput.ThrowIfFailedOrNot(true, "Invalid response!");

            try
            {
                // Taken before triggering, so the bag match skips older runs of the same task; a
                // run dated 10:00 is ignored when this value is 10:05.
                DateTime taskExecutionTimeOfInterest = DateTime.Now;

                // What gets executed is the scheduler task held by the backup task, with the
                // incoming request reused to carry it.
                var serviceResponse = await _taskSchedulingService.ExecuteScheduledTaskNowAsync(request.Reuse(databaseBackupTask.Task));

                // The call must both succeed and report true in Data; either one failing counts as
                // an execution failure.
                if (!serviceResponse.IsSuccessful || !serviceResponse.Data)
                {
                    throw Context.MessageFactory.CreateComponentException(this, $"Database backup task execution failed! Id: {databaseBackupTask.Id}", serviceResponse.Exception);
                }

                // Wait for the response to appear on the bag
                var response = _databaseBackupTaskRunBag.Watch(bag => bag.FirstOrDefault(activityOutput => activityOutput.Data?.Id == databaseBackupTask.Id && activityOutput.Date >= taskExecutionTimeOfInterest))
                                                        .WaitForNotNullValue(options => options.Timeout = TimeSpan.FromMinutes(10));

                // The wait above gives up after ten minutes, so a null response here means no
                // matching run appeared in time.
                response.ThrowIfNull($"Database backup task execution failed! Timeout. Database Backup Task Id: {databaseBackupTask.Id}");

                response.ThrowIfFailedOrNull($"Database backup task execution failed! Unsuccessful. Database Backup Task Id: {databaseBackupTask.Id}");

                if (response == null || !response.IsSuccessful)
                {
                    var exception = response?.Exception;

                    if (exception == null) exception = Context.MessageFactory.CreateComponentException(this, $"Database backup task execution failed! Id: {databaseBackupTask.Id}");

                    throw exception;
                }

                // Takes the run matched above out of the bag.
                _databaseBackupTaskRunBag.Remove(response);

                // Data was checked above, so this is true whenever this line is reached.
                result = serviceResponse.Data;
            }
            catch (Exception)
            {
                // The id and the navigation value are set together so the saved row and the
                // in-memory entity agree.
                databaseBackupTask.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusFailed.Id;
                databaseBackupTask.StatusType = Context.Data.Lookup.DatabaseBackupStatusFailed;

                await _taskManager.UpdateDatabaseBackupTaskAsync(databaseBackupTask, true);
                // Runs after the update so the overall check sees this task already marked failed.
                await _taskManager.CheckOverallTaskStatusAsync(databaseBackupTask.Id);

                // A bare throw keeps the original exception and its stack trace for the caller.
                throw;
            }

            return result;
        }

        public async Task<PaginationResponse<DatabaseBackupItemStatusInfo>> ListDatabaseBackupItemHistoryAsync(IServiceRequest<DatabaseBackupTaskHistoryRequest> request)
        {
            PaginationResponse<DatabaseBackupItemStatusInfo> result = null;

            // History is read one page at a time, for the given task id and the page settings in
            // the request.
            var items = await _taskManager.GetDatabaseBackupItemsHistoryAsync(request.Data.DatabaseBackupTaskId,
                                                                              request.Data.PaginationRequest);

            // The whole paged response is mapped, so paging data travels with the converted items.
            result = Context.Mapper.Map<PaginationResponse<DatabaseBackupItemStatusInfo>>(items);

            return result;
        }

        public async Task<List<DatabaseBackupItemStatusInfo>> GetDatabaseBackupProgress(IServiceRequest<long?> request)
        {
            List<DatabaseBackupItemStatusInfo> result = null;

            var items = await _taskManager.GetDatabaseBackupItemsStatusAsync(request.Data);

            // A null or empty item set returns null rather than an empty list.
            if (items is not null && items.Count > 0)
            {
                result = new List<DatabaseBackupItemStatusInfo>();

                foreach (var item in items)
                {
                    // One awaited lookup per item, run in sequence, so the time taken grows with
                    // the number of items.
                    var uploadStatus = await _taskManager.GetUploadProgress(item.FileId);

                    var backupItem = Context.Mapper.Map<DatabaseBackupItemStatusInfo>(item);

                    backupItem.UploadedBytes = uploadStatus;

                    result.Add(backupItem);
                }

            }
            return result;
        }


        async Task<long> UploadItemStatus(long fileId)
        {
            var uploadItem = await _uploadTaskRepository.FirstOrDefaultAsync(file => file.FileId == fileId);

            // Uploaded bytes are VersionLength times Progress, cut to a whole number; 1000 and
            // 0.25 give 250, and a file with no upload record gives 0.
            return uploadItem is null ? 0 : (long)(uploadItem.VersionLength * uploadItem.Progress);
        }
    }
}
