/*
 * Starts a database backup task on demand and waits for its result, and downloads backup items by
 * passing them through restoration. Both paths look the entity up through the task manager, check
 * CanPerformTaskActivityAsync, then resolve the installation service if needed and verify the
 * installation before any work. The run path hands the task to the scheduling service, then waits
 * up to ten minutes for a matching output in the shared run bag and removes it once it succeeds.
 * Downloads run one item at a time, and the first failure throws.
 */
using Autofac;
using MongoDB.Driver;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Behavior;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Service
{
    public partial class DatabaseBackupService : ServiceBase<IDatabaseBackupContext>, IDatabaseBackupService
    {
        #region Public methods
        /// <summary>
        /// request.Data is the backup task id; a missing task, a refused start, a failed
        /// installation check or a failed or timed-out run each throw rather than return false.
        /// </summary>
        public virtual async Task<bool> RunDatabaseBackupTaskNowAsync(IServiceRequest<long> request)
        {
            var databaseBackupTask = await _taskManager.GetDatabaseBackupTaskAsync(request.Data);
            if ( databaseBackupTask is null )
            {
                throw Context.MessageFactory.CreateComponentException( this, $"Database backup task not found!! Id: {request.Data}" );
            }

            // The message from the out parameter is put at the front of the exception text, so the
            // caller sees why the start was refused.
            var canStart = await CanPerformTaskActivityAsync( out var message );
            if ( !canStart )
            {
                throw Context.MessageFactory.CreateComponentException( this, $"{message} Cannot start database backup task. Task Name: {databaseBackupTask.Task?.Name} Task Cloud Id: {databaseBackupTask.Task?.CloudId}" );
            }

            // Resolved from the service scope on first use and then kept in the field, which the
            // download path shares.
            _installationService ??= Context.Services.ServiceScope.Resolve<IInstallationService>();
            var response = await _installationService.VerifyCurrentInstallationAsync( Context.MessageFactory.CreateServiceRequest( this ) );
            response.ThrowIfFailedOrNot( true, "Invalid response!" );

            // Taken before execution so that outputs left by earlier runs of the same task are not
            // matched; an output dated 09:00 is ignored when this call starts at 09:05.
            var taskExecutionTimeOfInterest = DateTime.Now;
            // The request is reused to carry the task entity of the looked-up backup task to the
            // scheduler.
            response = await _taskSchedulingService.ExecuteScheduledTaskNowAsync( request.Reuse( databaseBackupTask.Task ) );
            if ( !response.IsSuccessful || !response.Data )
            {
                throw Context.MessageFactory.CreateComponentException( this, $"Database backup task execution failed! Id: {databaseBackupTask.Id}", response.Exception );
            }

            // The selector takes the first output whose Data id equals this task's id and whose
            // Date is at or after the captured start time.
            var activityOutput = _databaseBackupTaskRunBag.Watch( subject =>
            {
                return subject.FirstOrDefault( activityOutput => activityOutput.Data?.Id == databaseBackupTask.Id && activityOutput.Date >= taskExecutionTimeOfInterest );
            } ).WaitForNotNullValue( options =>
            {
                options.Timeout = TimeSpan.FromMinutes( 10 );
            } );

            // A null output here means nothing matched before the ten-minute timeout.
            activityOutput.ThrowIfNull( $"Database backup task execution failed! Timeout. Database Backup Task Id: {databaseBackupTask.Id}" );
            activityOutput.ThrowIfFailedOrNull( $"Database backup task execution failed! Unsuccessful. Database Backup Task Id: {databaseBackupTask.Id}" );
            if ( activityOutput is null || !activityOutput.IsSuccessful )
            {
                throw activityOutput?.Exception ?? Context.MessageFactory.CreateComponentException( this, $"Database backup task execution failed! Id: {databaseBackupTask.Id}" );
            }

            // Takes the output matched above out of the bag after a successful run.
            _databaseBackupTaskRunBag.Remove( activityOutput );
            // Always true at this point, because a false scheduling result already threw above.
            return response.Data;
        }

        /// <summary>
        /// Every item in the list shares the request's RestorationStartInfo; an empty list returns
        /// true with no checks run, and items restored before a failure stay restored.
        /// </summary>
        public virtual async Task<bool> DownloadDatabaseBackupItemAsync(IServiceRequest<DatabaseBackupDownloadRequestData> request)
        {
            foreach ( var downloadItemInfo in request.Data.DatabaseBackupDownloadItemInfoList )
            {
                var databaseBackupItem = await _taskManager.GetDatabaseBackupItemAsync( downloadItemInfo.DatabaseBackupItemId );
                if ( databaseBackupItem is null )
                {
                    throw Context.MessageFactory.CreateComponentException( this, $"Database backup item not found!! Id: {downloadItemInfo.DatabaseBackupItemId}" );
                }

                // Checked again for each item, so a change in state partway through stops the
                // remaining downloads.
                var canStart = await CanPerformTaskActivityAsync( out var message );
                if ( !canStart )
                {
                    throw Context.MessageFactory.CreateComponentException( this, $"{message} Cannot download database backup item. Database Backup Item Id: {downloadItemInfo.DatabaseBackupItemId}" );
                }

                _installationService ??= Context.Services.ServiceScope.Resolve<IInstallationService>();
                var response = await _installationService.VerifyCurrentInstallationAsync( Context.MessageFactory.CreateServiceRequest( this ) );
                response.ThrowIfFailedOrNot( true, "Invalid response!" );

                // The download is performed by the restoration service, given the looked-up item
                // and the start info.
                response = await _databaseBackupItemRestorationService.RestoreDatabaseBackupItemAsync( Context.MessageFactory.CreateServiceRequest( this, new DatabaseBackupRestorationRequestData
                {
                    DatabaseBackupItem = databaseBackupItem,
                    RestorationStartInfo = request.Data.RestorationStartInfo
                } ) );

                response.ThrowIfFailedOrNot( true, "An error occurred while downloading database backup item!" );
                if ( !response.Data )
                {
                    throw Context.MessageFactory.CreateComponentException( this, $"An error occurred while downloading database backup item!" );
                }
            }

            // Reached only after every item has been restored without an exception.
            return true;
        }
        #endregion
    }
}
