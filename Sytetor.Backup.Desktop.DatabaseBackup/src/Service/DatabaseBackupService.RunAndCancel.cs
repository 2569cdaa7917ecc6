/*
 * Runs database backup tasks on demand and cancels them, with a thread-safe bag of activity
 * outputs linking the on-demand path to the scheduling event handler. RunDatabaseBackupTaskAsync
 * loads the task, checks task activity and the current installation, and asks the task scheduling
 * service to execute the task's scheduled job now. It then waits up to ten minutes for a matching
 * output to appear in _databaseBackupTaskRunBag. DatabaseBackupSchedulingEventHandler runs the
 * task through _taskRunner and adds one output to that bag, whether the run succeeded or failed.
 * CancelDatabaseBackupTaskAsync simply forwards the looked-up task to the runner.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System.Collections.Concurrent;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Service
{
    /// <summary>
    /// Database Backup Service Implementation.
    /// </summary>
    public partial class DatabaseBackupService : ServiceBase<IDatabaseBackupContext>,
        IDatabaseBackupService
    {
        #region Public Methods
        /// <summary>
        /// Runs database backup task.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>Service response (task result.)</returns>
        public async Task<IServiceResponse<bool>> RunDatabaseBackupTaskAsync(IServiceRequest<long> request)
        {
            // Encapsulation
            return await TryServiceResponseAsync(handler: async () =>
            {
                // ================================================
                // Get database backup task.
                // ================================================
                var databaseBackupTask = await
                    _taskManager.GetDatabaseBackupTaskAsync(id: request.Data);

                // Verification
                if (databaseBackupTask is null)
                {
                    // The request's id is put in the message because no task was returned for it,
                    // so there is no task name to report.
                    throw Context.MessageFactory.CreateComponentException(
                        this,
                        exceptionMessage: $"Database backup task not found!! Id: {request.Data}");
                }

                // Task activity validation.
                if (!await CanPerformTaskActivityAsync(out string validationResult, true, true, true))
                {
                    // The validation text returned through the out parameter prefixes the message.
                    // The task name and cloud id are read null-conditionally, since the task's
                    // Task property may be null here.
                    throw Context.MessageFactory.CreateComponentException(
                        this,
                        exceptionMessage: $"{validationResult} Cannot start database backup task. Task Name: {databaseBackupTask.Task?.Name} Task Cloud Id: {databaseBackupTask.Task?.CloudId}");
                }

                // ================================================
                // Verify current installation.
                // ================================================
                _installationService ??= Context.Services.ServiceScope.Resolve<IInstallationService>();

                // Verify installation.
                (await _installationService
                    .VerifyCurrentInstallationAsync(
                        Context.MessageFactory.CreateServiceRequest(requester: this)))
                        .ThrowIfFailedOrNot(expected: true, message: "Invalid response!");


                // ================================================
                // Run scheduled task job.
                // ================================================
                var taskExecutionTimeOfInterest = DateTime.Now;

                // The timestamp above is taken before this call, so an output added while the
                // scheduler is still running the job is still newer than it and will be matched.
                // The request is reused with the task's base task as its data.
                var response = await _taskSchedulingService.ExecuteScheduledTaskNowAsync(
                    request.Reuse(requestData: databaseBackupTask.Task));

                // A response that succeeds but carries false is treated the same as a failed
                // response.
                if (!response.IsSuccessful || !response.Data)
                {
                    // The scheduler's exception, if any, is kept as the inner exception so the
                    // original cause is not lost.
                    throw Context.MessageFactory.CreateComponentException(
                        this,
                        exceptionMessage: $"Database backup task execution failed! Id: {databaseBackupTask.Id}",
                        innerException: response.Exception);
                }

                // Monitoring database operation activity result.
                var activityOutput = _databaseBackupTaskRunBag.Watch(func: subject =>
                {
                    // An output matches only if it is for this task id and is dated at or after
                    // the execution start. For example, an output left from an earlier run of the
                    // same task carries an older date and is ignored. This means the wait cannot
                    // end on a stale result.
                    return subject
                    .FirstOrDefault(activityOutput => activityOutput.Data?.Id == databaseBackupTask.Id
                    && activityOutput.Date >= taskExecutionTimeOfInterest);

                }).WaitForNotNullValue(options =>
                    {
                        // Set timeout.
                        options.Timeout = TimeSpan.FromMinutes(value: 10);
                    });

                // Verification.
                activityOutput.ThrowIfNull(message: $"Database backup task execution failed! Timeout. Database Backup Task Id: {databaseBackupTask.Id}");

                // Verification.
                activityOutput.ThrowIfFailedOrNull(message: $"Database backup task execution failed! Unsuccessful. Database Backup Task Id: {databaseBackupTask.Id}");

                // Verification.
                if (activityOutput is null || !activityOutput.IsSuccessful)
                {
                    // The output's own exception is thrown when it has one, for instance one
                    // recorded by the event handler's catch block. Otherwise a generic component
                    // exception naming the task id is created.
                    throw activityOutput?.Exception ?? Context.MessageFactory.CreateComponentException(
                        this,
                        exceptionMessage: $"Database backup task execution failed! Id: {databaseBackupTask.Id}");
                }

                // Takes the output matched above out of the bag.
                _databaseBackupTaskRunBag.Remove(activityOutput);

                // Get response value.
                return response.Data;

            });
        }

        /// <summary>
        /// Database backup scheduling event handler.
        /// </summary>
        /// <param name="taskSchedulingEvent">The task scheduling event data.</param>
        private async Task DatabaseBackupSchedulingEventHandler(TaskSchedulingEvent taskSchedulingEvent)
        {
            // Task activity validation.
            if (!await CanPerformTaskActivityAsync(out string validationResult, true, true, true))
            {
                // When validation fails, nothing is added to the run bag. A caller waiting in
                // RunDatabaseBackupTaskAsync for this run therefore sees no output until its
                // ten-minute timeout.
                Logger.LogWarning(message: "{ValidationResult} Cannot start database backup task. Task Name: {Name} Task Cloud Id: {CloudId}", validationResult, taskSchedulingEvent.TaskBase.Name, taskSchedulingEvent.TaskBase.CloudId);
                // The handler returns without running the task.
                return;
            }

            // The lookup uses the scheduler's base task id, not the database backup task id used
            // by the public methods.
            var databaseBackupTask = await
                _taskManager.GetDatabaseBackupTaskByTaskBaseIdAsync(taskBaseId: taskSchedulingEvent.TaskBase.Id);


            // Check if database task is null.
            if (databaseBackupTask is null)
            {
                // The task name and cloud id come from the event's base task, because no database
                // backup task was found.
                Logger.LogWarning(message: "Database task of base task {Name} (Cloud Id: {CloudId}) is null, start result: false",
                    taskSchedulingEvent.TaskBase.Name, taskSchedulingEvent.TaskBase.CloudId);
                // As with a failed validation, no output is recorded, so a waiting caller runs
                // into its timeout.
                return;
            }

            // Any exception from the lookup or the runner is caught and recorded as a failed
            // output. A waiting caller then fails with that exception instead of waiting for its
            // timeout.
            try
            {
                // Get database backup task by task base id.
                databaseBackupTask = await
                    _taskManager.GetDatabaseBackupTaskByTaskBaseIdAsync(taskBaseId: taskSchedulingEvent.TaskBase.Id);

                // Run task.
                bool result = await _taskRunner.RunDatabaseBackupTaskAsync(task: databaseBackupTask);

                // Add result to bag; a run that did not start is added as a failed output.
                _databaseBackupTaskRunBag.Add(Context.MessageFactory.CreateActivityOutput(
                    source: _taskRunner, outputData: databaseBackupTask,
                    exception: result ? null : Context.MessageFactory.CreateComponentException(this, exceptionMessage: $"Database backup task could not be started! Id: {databaseBackupTask.Id}")));

                // Logging.
                Logger.LogDebug(message: "Database backup task '{Name}' start result: {Result}",
                    databaseBackupTask.Task.Name, result);
            }
            catch (Exception ex)
            {
                // Logging.
                Logger.LogError(ex, message: "DatabaseBackupSchedulingEventHandler Exception");

                // Add result to bag.
                _databaseBackupTaskRunBag.Add(Context.MessageFactory.CreateActivityOutput(
                    source: _taskRunner, outputData: databaseBackupTask, exception: ex));
            }
        }
        /// <summary>
        /// Cancels database backup task.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>Service response (task result.)</returns>
        public async Task<IServiceResponse<bool>> CancelDatabaseBackupTaskAsync(IServiceRequest<long> request)
        {
            // Encapsulation
            return await TryServiceResponseAsync(handler: async () =>
            {
                // Get database backup task.
                var databaseBackupTask = await
                    _taskManager.GetDatabaseBackupTaskAsync(request.Data);

                // Run cancel request.
                return await _taskRunner.CancelDatabaseBackupTaskAsync(databaseBackupTask);

            });
        }
        #endregion
    }
}
