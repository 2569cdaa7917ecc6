/*
 * Runs the email backup service's background loop, which finds email files by extension and backs
 * up changed content on separate schedules. It also offers a way to switch the backup mode and a
 * search entry point. BackupTask checks policy and application state about once a minute. It runs
 * discovery once more than two hours have passed since the last one, and a transfer once the
 * configured frequency has passed since the last backup. The search flag and both timestamps are
 * shared by the loop, SetEmailBackupMode and SearchAndGetAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.EmailBackup.Service.Store;
using Sytetor.Backup.Desktop.Interoperability.Domains.Content;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Interaction;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;

using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration.Event;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;

namespace Sytetor.Backup.Desktop.EmailBackup.Service
{
    public partial class EmailBackupService : ServiceBase<IEmailBackupContext>,
                                              IEmailBackupService
    {
        async Task BackupTask(IServiceRequest request)
        {
            while (!request.CancellationToken.IsCancellationRequested)
            {
                try
                {
                    var accountPolicy = Context.Configuration.AccountPolicy;
                    // Work is done only when email backup is allowed, the application is
                    // initialized and idle, and either the method is Background or the client
                    // policy allows intervention.
                    if (accountPolicy.AllowEmailBackup &&
                        Context.Runtime.Application.Status >= ApplicationStatus.Initialized &&
                        Context.Runtime.Application.StatusAction == ApplicationAction.NoAction &&
                       (accountPolicy.EmailBackupMethod == EmailBackupMethod.Background ||
                        Context.Configuration.ClientPolicy.AllowEmailBackupIntervention))
                    {
                        //Find user email files to back up.
                        if (DateTime.Now - TimeSpan.FromHours(2) > _lastDiscoveryDateTime)
                        {
                            await FindEmailFilesAsync(request);
                        }

                        //Backup user email files.
                        if (!request.CancellationToken.IsCancellationRequested &&
                             Context.Runtime.Application.StatusAction == ApplicationAction.NoAction &&
                            (DateTime.Now - accountPolicy.EmailBackupFrequency > _lastBackupDateTime))
                        {
                            // With a 30-minute frequency and a last backup at 10:00, a pass at
                            // 10:29 skips (10:29 minus 30 minutes is 9:59), while a pass at 10:31
                            // runs (10:01 is later than 10:00).
                            await BackupEmailFilesAsync(request);
                        }
                    }
                }
                catch (Exception e)
                {
                    // A cancellation ends the pass silently. Any other error sets the component
                    // status to Disable and is logged, but the loop keeps running and checks the
                    // policy again on the next pass.
                    if (e is not OperationCanceledException)
                    {
                        Status = ComponentStatus.Disable;
                        Logger.LogError(e, "Email Backup service failed!");
                    }
                }

                // This delay is outside the try, so cancelling the token makes it throw
                // OperationCanceledException out of BackupTask, which ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(60), request.CancellationToken);
            }
        }


        /// <summary>
        /// Returns true only when no message was set, which requires email backup to be allowed and
        /// the client backup method to be ClientCommands or Mixed.
        /// </summary>
        bool ValidateEmailBackupStatus(out string message)
        {
            message = null;
            var accountPolicy = Context.Configuration.AccountPolicy;
            if (!accountPolicy.AllowEmailBackup)
                message = Constants._backupFeatureNotAllowedMessage;
            else if (accountPolicy.ClientBackupConfiguration.BackupMethod != BackupMethod.ClientCommands &&
                     accountPolicy.ClientBackupConfiguration.BackupMethod != BackupMethod.Mixed)
                message = Constants._backupFeatureNotAllowedMessage;
            return string.IsNullOrEmpty(message);
        }


        public bool SetEmailBackupMode(IServiceRequest<EmailBackupSettings> request)
        {
            if (!ValidateEmailBackupStatus(out var message))
                throw Context.MessageFactory.CreateComponentException(this, message);

            // The change is committed inside Update. If Update returns false, the exception it
            // reports is thrown instead of returning true.
            if (!Context.Configuration.ClientPolicy.Update(this, newConfiguration =>
            {
                newConfiguration.AllowEmailBackupIntervention = request.Data.EmailBackupMode == EmailBackupMode.Intervention;
                if (newConfiguration.AllowEmailBackupIntervention)
                {
                    // Switching to Intervention blocks on a fresh discovery inside the update
                    // callback, so the mode change waits until the search finishes.
                    FindEmailFilesAsync(request).Wait();
                }
            }, out var exception, commit: true))
                throw exception;

            return true;
        }

        async Task<IEnumerable<File>> IEmailBackupService.SearchAndGetAsync(IServiceRequest request)
        {
            return await FindEmailFilesAsync(request);
        }

        async Task<IEnumerable<File>> FindEmailFilesAsync(IServiceRequest request)
        {
            // A search that is already running is not joined: the caller gets an empty result
            // instead.
            if (_searchInProgress)
                return Array.Empty<File>();

            try
            {
                _searchInProgress = true;

                var searchData = _fileSystemSearchService.Context.MessageFactory
                                                         .CreateSearchRequestData(Context.Configuration.GlobalPolicy.EmailFileExtensions, true);

                var response = await _fileSystemSearchService.SearchAsync(request.Reuse(searchData));
                response.ThrowIfFailed("Unable to search for email files!");

                // In Background mode, the files found are registered as monitored, and the
                // response must be true or an exception is thrown.
                if (Context.Configuration.AccountPolicy.EmailBackupMethod == EmailBackupMethod.Background)
                    (await SetMonitoredEmailFilesAsync(request.Reuse(response.Data, this)))
                          .ThrowIfFailedOrNot(true, "Invalid response!");

                // The timestamp moves only when the request was not cancelled, so an interrupted
                // search is repeated on a later pass.
                if (!request.CancellationToken.IsCancellationRequested)
                    _lastDiscoveryDateTime = DateTime.Now;

                return response.Data;
            }
            finally
            {
                // Clearing the flag in finally keeps a failed search from blocking every later
                // search.
                _searchInProgress = false;
            }
        }

        async Task<IEnumerable<FileTransferItem>> BackupEmailFilesAsync(IServiceRequest request)
        {
            var response = await _transferService.TransferModifiedContentAsync(request, Context.Configuration.ClientPolicy.EmailBackupMode);

            // The transfer response is checked against Constants._noEntryUpdated. When that check
            // fails, an exception with the backup-failed resource message is thrown.
            response.ThrowIfFailedOrNot(Constants._noEntryUpdated,
                                        Properties.Resources.BackupEmailFailedMessage);

            if (!request.CancellationToken.IsCancellationRequested)
                _lastBackupDateTime = DateTime.Now;

            return response.Data;
        }

        bool _searchInProgress;
        DateTime _lastDiscoveryDateTime;
        /// <summary>
        /// Both timestamps start at DateTime.MinValue, so the first eligible pass runs discovery
        /// and backup straight away.
        /// </summary>
        DateTime _lastBackupDateTime;
    }
}
