/*
 * Answers status and permission questions for email backup and wires synchronization events into
 * it. ValidateEmailBackupStatus reads the account policy flag, and ValidateEmailBackupActivity and
 * ValidateEmailBackupIntervention call it first before checking application state or client
 * permission. All three validators and IsFileTransferValid report through an out message and
 * succeed only on an agreed message string. GetEmailFilesDownloadStatusAsync queries the cloud
 * service for this instance's download transfer, and StartAsync subscribes the shared
 * synchronization event consumer so that email data events reach the session manager's PST
 * schedule. GetEmailBackupSettings turns the account and client policies into a settings object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.EmailBackup.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.EmailBackup.Service
{
    public partial class EmailBackupService : ServiceBase<IEmailBackupContext>, IEmailBackupService
    {
        /// <summary>
        /// Builds a status query for the download transfer, sends it through the cloud service
        /// while reusing the caller's request, and filters the returned items; the wrapped handler
        /// throws on a failed response.
        /// </summary>
        public async Task<IServiceResponse<IEnumerable<FileTransferItem>>> GetEmailFilesDownloadStatusAsync(
            IServiceRequest request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // The transfer id is a Guid made once in the constructor, so the query matches
                // only download transfers started under this service instance's id.
                var fileTransferStatusQuery = _fileSystemCloudService.Context.MessageFactory.CreateFileTransferStatusQuery(
                    _fileTransferIdForEmailBackupDownloads,
                    ApplicationDomain.EmailBackup,
                    FileTransferType.Download,
                    Array.Empty<long>(),
                    new FileTransferItemInformationOptions
                    {
                        IncludeLocalFileInstance = true,
                        IncludeCloudFileInstance = false,
                        IncludeCloudFileVersions = false,
                    });

                var fileTransferStatusResponse = await _fileSystemCloudService.GetFileTransferStatusAsync(
                    request.Reuse(fileTransferStatusQuery));

                // A failed status response throws here, so the filter below never runs on failed
                // data.
                fileTransferStatusResponse.ThrowIfFailed("Invalid response!");

                // Only unfinished downloads are returned. Null data gives an empty sequence
                // instead of null.
                return fileTransferStatusResponse.Data?.Where(fileTransferItem => fileTransferItem.Status != FileTransferStatus.Done &&
                                                                                  fileTransferItem.TransferType == FileTransferType.Download) ??
                       Array.Empty<FileTransferItem>();
            });
        }

        /// <summary>
        /// ValidateEmailBackupActivity and ValidateEmailBackupIntervention both call this first, so
        /// the account policy flag gates every other check.
        /// </summary>
        private bool ValidateEmailBackupStatus(
            out string validationResultMessage)
        {
            // The message is assigned as a side effect, and the result is true only when that
            // message is "Ok.".
            return (validationResultMessage = Context.Configuration.AccountPolicy.AllowEmailBackup
                ? "Ok."
                : "Email backup is disabled by the policy!") == "Ok.";
        }

        /// <summary>
        /// Succeeds only when the policy allows backup and the application's StatusAction equals
        /// None; for example, an allowed policy with StatusAction Run produces the
        /// inappropriate-status message.
        /// </summary>
        private bool ValidateEmailBackupActivity(
            out string validationResultMessage)
        {
            // The policy check comes first, so a disabled policy reports its own message rather
            // than the application status.
            if (!ValidateEmailBackupStatus(out validationResultMessage))
            {
                validationResultMessage = validationResultMessage;
            }
            else
            if (Context.Runtime.Application.StatusAction != ApplicationAction.None)
            {
                // The message reports the application's Status, while the check above reads its
                // StatusAction.
                validationResultMessage = $"Application has an inappropriate status: {Context.Runtime.Application.Status}!";
            }
            else
            {
                validationResultMessage = "Ok.";
            }

            return validationResultMessage == "Ok.";
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure sets the message, so with backup
        /// allowed and the method Automatic, the Automatic message wins whatever the client
        /// permission is.
        /// </summary>
        private bool ValidateEmailBackupIntervention(
            out string validationResultMessage)
        {
            if (!ValidateEmailBackupStatus(out validationResultMessage))
            {
                validationResultMessage = validationResultMessage;
            }
            else
            if (Context.Configuration.AccountPolicy.EmailBackupMethod == EmailBackupMethod.Automatic)
            {
                validationResultMessage = "Email backup method is set to Automatic. Email backup intervention is not allowed!";
            }
            else
            if (!Context.Configuration.ClientPolicy.AllowEmailBackupIntervention)
            {
                validationResultMessage = "Email backup intervention is disabled!";
            }
            else
            {
                validationResultMessage = "Ok.";
            }

            return validationResultMessage == "Ok.";
        }

        /// <summary>
        /// Each branch runs only when all earlier branches passed, so at most one message is set,
        /// and the first check that matches decides the result.
        /// </summary>
        private bool IsFileTransferValid(
            FileTransferItem fileTransferItem,
            out string validationResult)
        {
            // The starting value stays when no check matches, so a file that passes every check is
            // allowed.
            validationResult = "Ok.";

            // A missing File and a file that does not exist both give the same "absent" result.
            if (fileTransferItem.File is null || !fileTransferItem.File!.Exists())
            {
                validationResult = "File is absent!";
            }
            else
            {
                // This runs before the sync, base and change checks read the file.
                fileTransferItem.File.Fix();

                // A file that is still syncing is held back before any cloud-side state is looked
                // at.
                if (fileTransferItem.File!.IsSyncing(
                    out var synchronizationStatus))
                {
                    validationResult = $"File has a sync status of {synchronizationStatus}.";
                }
                else
                if (fileTransferItem.CloudFile?.LastVersion?.StatusId == 16) 
                {
                    // A last version with StatusId 16 is taken ahead of the base check, so such a
                    // file never reaches the change or frequency checks.
                    validationResult = "Cloud-side signature file is missing, needs reset.";
                }
                else
                if (fileTransferItem.File!.SynchedAt is not null &&
                    (fileTransferItem.CloudFile?.LastVersion is not null &&
                     !(fileTransferItem.CloudFile?.LastVersion?.StatusId == 1 && fileTransferItem.CloudFile?.LastVersion?.VersionType == "base") &&
                     !(fileTransferItem.CloudFile?.Bases is IList<FileVersionInfo> {Count: not 0} && fileTransferItem.CloudFile?.Bases?.OrderByDescending(item => item.VersionNumber)?.FirstOrDefault()?.StatusId == 1)))
                {
                    // Applies only to a file synced before whose cloud file has a last version.
                    // That version must not be an active base, and the highest-numbered entry in a
                    // non-empty Bases list must not be active either. For example, a last version
                    // of type "delta" with an empty Bases list matches this branch. If the Bases
                    // list holds versions 2 and 3 and version 3 has StatusId 1, the file falls
                    // through instead.
                    validationResult = "Cloud-side base is missing, needs re-upload of the base.";
                }
                else
                if (!fileTransferItem.File!.HasPhysicalChanges)
                {
                    // Files with no physical changes stop here, before either frequency check is
                    // applied.
                    validationResult = "No changes detected.";
                }
                else
                if ((fileTransferItem.File.SynchedAt ?? DateTime.MinValue) >
                    DateTime.Now - Context.Configuration.AccountPolicy.EmailBackupFrequency)
                {
                    // A null SynchedAt becomes MinValue and never falls inside the window. With a
                    // frequency of one day, a sync six hours ago blocks the file, while a sync two
                    // days ago moves on to the cloud-side check.
                    validationResult =
                        $"An email file can not be backed up more than once in {Context.Configuration.AccountPolicy.EmailBackupFrequency}";
                }
                else
                if ((fileTransferItem.CloudFile?.LastActiveVersion?.UpdatedAt ?? 
                     fileTransferItem.CloudFile?.LastActiveVersion?.VersionDate ?? DateTime.MinValue) >
                    DateTime.Now - Context.Configuration.AccountPolicy.EmailBackupFrequency)
                {
                    // The cloud-side time prefers UpdatedAt, then VersionDate, then MinValue, so a
                    // file with no active cloud version passes this check.
                    validationResult =
                        $"An email file can not be backed up more than once in {Context.Configuration.AccountPolicy.EmailBackupFrequency}";
                }
            }

            // Only "Ok." and the two cloud-side repair messages allow the upload, so a missing
            // signature or base permits it even though the change and frequency checks are never
            // reached. Because results are compared as strings, rewording any of these messages
            // changes the outcome.
            return validationResult == "Ok." ||
                   validationResult == "Cloud-side signature file is missing, needs reset." ||
                   validationResult == "Cloud-side base is missing, needs re-upload of the base.";
        }

        /// <summary>
        /// When the policy allows backup and the consumer is not running, subscribes the shared
        /// consumer to the status-changed topic; each event is then handled by the callback below.
        /// </summary>
        private async Task<bool> StartAsync()
        {
            // This returns true both when backup is disabled and when the consumer is already
            // running. Skipping a running consumer keeps it from being started twice.
            if (!Context.Configuration.AccountPolicy.AllowEmailBackup || _synchronizationEventConsumer.Status == ComponentStatus.Running)
            {
                return true;
            }
            else
            {
                await _synchronizationEventConsumer.StartAsync(
                    SynchronizationTopic.SynchronizationStatusChanged.ToString(),
                    1,
                    async synchronizationEvent =>
                    {
                        // Failures in the lookup or the schedule update are caught below, logged
                        // and not passed back to the consumer.
                        try
                        {
                            // An event with no file is logged and dropped, because there is
                            // nothing to look up.
                            if (synchronizationEvent?.File is null)
                            {
                                Logger.LogWarning(
                                    "Synchronization event file is null. se.IsSucceeded: {IsSucceded}",
                                    synchronizationEvent?.IsSucceded);

                                return;
                            }

                            // Only email data entries affect the backup schedule.
                            if (synchronizationEvent?.File?.ManagedType != Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.EmailData)
                            {
                                // The test is an exact equality, so an entry whose type holds
                                // EmailData together with other flags is not equal and also
                                // returns here.
                                return;
                            }

                            // The stored file is loaded by the event file's id, and this stored
                            // record, rather than the event's copy, is what the session manager
                            // receives.
                            var file = await _fileRepository.GetAsync(
                                synchronizationEvent!.File!.Id);

                            // The event's success flag and exception are passed on unchanged, so
                            // the schedule item records both the outcome and its cause.
                            await _emailBackupSessionManager.UpdatePstScheduleItemAsync(
                                file,
                                synchronizationEvent.IsSucceded,
                                synchronizationEvent.Exception);
                        }
                        catch (Exception exc)
                        {
                            Logger.LogError(
                                exc, "Email backup upload handling failed!");
                        }
                    });
            }

            // Reached once the subscription call has returned; this method has no path that
            // returns false.
            return true;
        }

        /// <summary>
        /// As an example, an allowed policy with a non-Automatic method and client intervention off
        /// yields Ondemand, and the account policy's frequency is passed through unchanged.
        /// </summary>
        private EmailBackupSettings GetEmailBackupSettings()
        {
            // A disabled backup also maps to Automatic. Otherwise the result is Intervention when
            // the client allows it, and Ondemand when it does not.
            return Context.ObjectFactory.CreateEmailBackupSettings(
                mode:
                !Context.Configuration.AccountPolicy.AllowEmailBackup ||
                Context.Configuration.AccountPolicy.EmailBackupMethod == EmailBackupMethod.Automatic
                    ? EmailBackupMode.Automatic
                    : Context.Configuration.ClientPolicy.AllowEmailBackupIntervention
                        ? EmailBackupMode.Intervention
                        : EmailBackupMode.Ondemand,
                frequency: Context.Configuration.AccountPolicy.EmailBackupFrequency);
        }
    }
}
