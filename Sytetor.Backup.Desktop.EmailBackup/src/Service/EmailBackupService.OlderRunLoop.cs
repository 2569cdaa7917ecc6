/*
 * Runs the periodic email backup loop for the service, checks settings changes that switch email
 * backup between modes, and searches the file system for email files. DoRunAsync wakes about once
 * a minute and, when the account and client policies and the application status allow it, runs
 * discovery through FindEmailFilesAsync and then BackupEmailFilesAsync. ValidateConfiguration can
 * also start a discovery when manual mode is chosen. _lastDiscoveryDateTime and _searchInProgress
 * are shared state: they throttle discoveries and stop a second search from running while one is
 * in progress.
 */
namespace Sytetor.Backup.Desktop.EmailBackup.Service;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Interoperability.Base.Encapsulation.Component;
using Interoperability.Base.Encapsulation.Context;
using Interoperability.Base.Encapsulation.Service;
using Interoperability.Base.ExceptionHandling;
using Interoperability.Base.Interaction.Behavior;
using Interoperability.Base.Interaction.Message;
using Interoperability.Domains.Application.Model;
using Interoperability.Domains.Configuration.Model;
using Interoperability.Domains.DataAccess.Model;
using Interoperability.Domains.EmailBackup.Context;
using Interoperability.Domains.EmailBackup.Model;
using Interoperability.Domains.EmailBackup.Service;
using Interoperability.Domains.FileSystem.Model.CloudOperations;
using Interoperability.Domains.FileSystem.Service;
using Interoperability.Exception;
using Interoperability.Extensions;
using Microsoft.Extensions.Logging;

/// <summary>
///   Email backup service.
/// </summary>
public partial class EmailBackupService : ServiceBase<IEmailBackupContext>, IEmailBackupService
{
    /// <summary>
    ///   Executes the service.
    /// </summary>
    /// <param name="request">The request.</param>
    /// <returns>
    ///   <see cref="Task" />.
    /// </returns>
    protected override async Task DoRunAsync(IServiceRequest request)
    {
        // Cancellation during the Task.Delay below throws out of the method, so the loop can end
        // there and not only at this check.
        while (!request.CancellationToken.IsCancellationRequested)
        {
            try
            {
                // The status test depends on enum ordering: any status at or above
                // InitialSetupRequired passes. Work also needs either the Future backup method or
                // client permission for manual intervention.
                if (Context.Configuration.AccountPolicy.AllowEmailBackup &&
                    Context.Runtime.Application.Status >= ApplicationStatus.InitialSetupRequired &&
                    Context.Runtime.Application.StatusAction == ApplicationAction.None &&
                    (Context.Configuration.AccountPolicy.EmailBackupMethod ==
                     EmailBackupMethod.Future ||
                     Context.Configuration.ClientPolicy.AllowEmailBackupIntervention))
                {
                    // Limits discovery to one run every two hours. For example, if the last
                    // discovery finished at 10:00, the next one runs on the first pass after
                    // 12:00.
                    if (DateTime.Now - TimeSpan.FromHours(2) > _lastDiscoveryDateTime)
                    {
                        IServiceResponse<IEnumerable<File>> findEmailFilesResponse =
                            await FindEmailFilesAsync(request).ConfigureAwait(false);

                        // A failed discovery throws into the catch below, so the backup step is
                        // skipped for this pass.
                        findEmailFilesResponse.ThrowIfFailed("Invalid response!");
                    }

                    // Cancellation and the status action are checked again because the awaited
                    // discovery may have taken a long time. With a six-hour frequency and a last
                    // backup at 03:00, a backup runs on the first pass after 09:00.
                    if (!request.CancellationToken.IsCancellationRequested &&
                        Context.Runtime.Application.StatusAction == ApplicationAction.None &&
                        DateTime.Now - Context.Configuration.AccountPolicy.EmailBackupFrequency >
                        _lastBackupDateTime)
                    {
                        IServiceResponse<IEnumerable<FileTransferItem>> backupEmailFilesResponse =
                            await BackupEmailFilesAsync(request).ConfigureAwait(false);
                    }
                }
            }
            catch (System.Exception exception)
            {
                // Cancellation is not a fault. Any other exception marks the service Faulted and
                // is logged, but the loop goes on and tries again after the delay.
                if (exception is not OperationCanceledException)
                {
                    Status = ComponentStatus.Faulted;
                    Logger.LogError(exception, "Email Backup service failed!");
                }
            }

            await Task.Delay(TimeSpan.FromSeconds(60), request.CancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    ///   Validates a new configuration.
    /// </summary>
    /// <param name="request">The request.</param>
    /// <returns>
    ///   <see cref="bool" />.
    /// </returns>
    protected bool ValidateConfiguration(IServiceRequest<EmailBackupSettings> request)
    {
        // A settings change is rejected before it is applied if the current email backup status
        // does not allow it.
        if (!ValidateEmailBackupStatus(out string? message))
        {
            throw Context.MessageFactory.CreateComponentException(this, message);
        }

        // This callback is given to ClientPolicy.Update to change the new policy: choosing Manual
        // mode allows intervention, and any other mode turns it off.
        void ModifyConfiguration(ClientPolicy newConfiguration)
        {
            newConfiguration.AllowEmailBackupIntervention =
                request.Data.EmailBackupMode == EmailBackupMode.Manual;

            if (newConfiguration.AllowEmailBackupIntervention)
            {
                // Switching to manual mode runs a discovery synchronously. A failed discovery
                // throws out of the callback.
                FindEmailFilesAsync(request).Result.ThrowIfFailed("Invalid response!");
            }
        }

        if (!Context.Configuration.ClientPolicy.Update(this,
            ModifyConfiguration,
            out ComponentExceptionBase? exception,
            true))
        {
            // The exception comes from the out value set by Update when it returns false.
            throw exception!;
        }

        return true;
    }

    /// <summary>
    ///   Finds email files asynchronously.
    /// </summary>
    /// <param name="request">The request.</param>
    /// <returns>
    ///   <see cref="Task{T}" />.
    /// </returns>
    protected Task<IServiceResponse<IEnumerable<File>>> FindEmailFilesAsync(IServiceRequest request)
    {
        async Task<IEnumerable<File>> DoFindEmailFilesAsync()
        {
            // While a search is running, any further call returns an empty list at once and does
            // not wait or search again.
            if (_searchInProgress)
            {
                return Array.Empty<File>();
            }

            _searchInProgress = true;

            try
            {
                IFileSystemSearchRequestData searchRequestData =
                    _fileSystemSearchService.Context.MessageFactory.CreateSearchRequestData(
                        Context.Configuration.GlobalPolicy.EmailFileExtensions,
                        true);

                IServiceResponse<IEnumerable<File>> searchResponse =
                    await _fileSystemSearchService.SearchAsync(
                        request.Reuse(searchRequestData))
                        .ConfigureAwait(false);

                searchResponse.ThrowIfFailed("Unable to search for email files!");

                // For the Future method, the files found are registered as monitored files, and
                // anything other than a true result counts as a failure.
                if (Context.Configuration.AccountPolicy.EmailBackupMethod == EmailBackupMethod.Future)
                {
                    IServiceResponse<bool> setFilesResponse =
                        await SetMonitoredEmailFilesAsync(
                            request.Reuse(searchResponse.Data,
                                this)).ConfigureAwait(false);

                    setFilesResponse.ThrowIfFailedOrNot(true, "Invalid response!");
                }

                // The timestamp is left unchanged if the search was cancelled, so the two-hour
                // throttle does not hold back the next attempt.
                if (!request.CancellationToken.IsCancellationRequested)
                {
                    _lastDiscoveryDateTime = DateTime.Now;
                }

                return searchResponse.Data;
            }
            finally
            {
                // The flag is cleared even when the search throws, so later searches are not
                // blocked.
                _searchInProgress = false;
            }
        }

        // The search is passed to ExecuteAsync, which builds the response that callers check with
        // ThrowIfFailed.
        return ExecuteAsync(request, DoFindEmailFilesAsync);
    }
}
