/*
 * Turns a version-ready event for one file into an upload task for the queue. It gets or creates
 * the file's shared synchronization queue entry and waits on ProceedSignal under a token linked
 * from that entry, the event and a 60-minute limit. It creates a version if the event did not
 * carry one, replaces the stored upload tasks for the file with a new one, and records the task
 * and its source on the queue entry. On failure it logs and may retry itself through the exception
 * processor and inspector; otherwise it finalizes the synchronization with the error and returns
 * an empty UploadQueueItem.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Synchronization.Models;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using ManagedFileSystemEntryType =
    Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;

namespace Sytetor.Backup.Desktop.Synchronization.Services;

public partial class FileUploadService : Interoperability.Base.Encapsulation.Service.ServiceBase<ISynchronizationServiceContext>,
    IFileUploadService, IExceptionInspector<UploadTask>
{
    /// <summary>
    ///     Handles get version event.
    /// </summary>
    /// <param name="getVersionReadyEvent"></param>
    public async Task<UploadQueueItem> VersionCreateHandlerAsync(GetVersionReadyEvent getVersionReadyEvent)
    {
        UploadTask uploadTask = null;
        VersionReadyEvent versionReadyEvent = null;

        try
        {
            // Keyed by file id, so every event for the same file shares one entry, and with it the
            // entry's cancellation, status and upload task.
            var synchronizationQueueItem = _synchronizationQueue.GetOrAdd(getVersionReadyEvent.File.Id,
                id => new SynchronizationQueueItem());

            Logger.LogInformation(
                $"Version event received. File: {getVersionReadyEvent.File.Name}, {getVersionReadyEvent.File.Length}");

            // Caps the whole version-create step at 60 minutes, independent of the queue entry's
            // and the caller's cancellation.
            var versionCreateCancellation = new CancellationTokenSource(TimeSpan.FromMinutes(60));

            versionReadyEvent = getVersionReadyEvent as VersionReadyEvent;

            // Cancelling any of the three sources (queue entry, caller, time limit) stops the
            // steps below.
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
                synchronizationQueueItem.Cancellation.Token,
                getVersionReadyEvent.CancellationToken,
                versionCreateCancellation.Token);


            try
            {
                // Checked before the wait so an already cancelled request does not block on
                // ProceedSignal.
                cancellation.Token.ThrowIfCancellationRequested();
                //Decision seconds to upload the file.
                ProceedSignal.Wait(cancellation.Token);

                if (versionReadyEvent?.LocalVersionInfo?.ContentType ==
                    VersionContentType.Stream) //If version content type is cloud the local file is not required
                {
                }
                else //else it need to check if file is exist
                {
                    // Only reached when the event is not a VersionReadyEvent with Stream content,
                    // so the file must still be on disk.
                    if (!System.IO.File.Exists(getVersionReadyEvent.File.Path))
                    {
                        // The message text is matched in the catch block below to keep this case
                        // from marking the file for re-ensuring.
                        throw Context.MessageFactory.CreateActivityException(this,
                            ActivityOrigin.LocalService,
                            ActivityDomain.Filesystem,
                            ActivityCharacteristics.Execute,
                            ActivityExceptionType.CustomException, 0, "",
                            "Not an exception indeed. File to be synced doesn't exist anymore!");
                    }
                }

                synchronizationQueueItem.Status = TaskStatus.Running;

                // Null here means the incoming event was not a VersionReadyEvent, so the version
                // has to be created first.
                if (versionReadyEvent is null)
                {
                    versionReadyEvent = await CreateUploadVersionAsync(getVersionReadyEvent, cancellation.Token);
                }

                // The linked token is disposed in the finally block, so the event keeps the
                // caller's own token for the later upload.
                versionReadyEvent.CancellationToken = getVersionReadyEvent.CancellationToken;

                cancellation.Token.ThrowIfCancellationRequested();

                //Deletes all upload tasks
                var uploadTasks = await _uploadTaskRepositoryFactory.ScopeAsync(async uploadTaskRepo =>
                {
                    return await uploadTaskRepo.QueryAsync(x => x.File.Id == getVersionReadyEvent.File.Id);
                });

                // The query runs in its own repository scope, but the deletion goes through the
                // service's repository, so only the newly created task remains for the file.
                await _uploadTaskRepo.DeleteRangeAsync(uploadTasks);

                cancellation.Token.ThrowIfCancellationRequested();

                //Creates upload task
                uploadTask = Context.ObjectFactory.CreateUploadTask(versionReadyEvent);
                // The database backup override of OriginalPath applies only to normally versioned
                // files that have a matching backup item.
                if (versionReadyEvent.File.FileVersioningType == FileVersioningType.Normal)
                {
                    var databaseBackupTaskItems = await _databaseBackupTaskItemRepository.QueryAsync(x =>
                        x.BackupFileId == versionReadyEvent.File.Id);
                    var databaseBackupTaskItem = databaseBackupTaskItems.FirstOrDefault();

                    //Updates the upload database's local original path
                    if (databaseBackupTaskItem != null)
                    {
                        var backupFileName = databaseBackupTaskItem.DbName;
                        // The position after the last backslash, or 0 when there is none, so the
                        // whole name is kept. For example, "C:\Data\Sales.bak" gives 8 and
                        // "Sales.bak".
                        var backupIndex = databaseBackupTaskItem.DbName.LastIndexOf(@"\", StringComparison.Ordinal) + 1;
                        var backupDatabaseName =
                            backupFileName.Substring(backupIndex, backupFileName.Length - backupIndex);
                        var backupPath = databaseBackupTaskItem.OriginalPath;
                        uploadTask.OriginalPath = Path.Join(backupPath, backupDatabaseName);
                    }
                }

                //empty file is referenced within upload task to prevent infinite loop of recursion
                uploadTask.File = null!;
                var uploadTaskCreated = await _uploadTaskRepo.CreateAsync(uploadTask);
                uploadTask = uploadTaskCreated;
                // The file was cleared before storing, so it and the source event are set back on
                // the returned task.
                uploadTask.File = versionReadyEvent.File;
                uploadTask.UploadRequestEvent = versionReadyEvent;

                // Publishing the task on the shared queue entry lets other handlers for this file
                // see the current upload.
                synchronizationQueueItem.UploadTask = uploadTask;
                synchronizationQueueItem.SyncSource = versionReadyEvent;

                cancellation.Token.ThrowIfCancellationRequested();
                return new UploadQueueItem()
                {
                    UploadTask = uploadTask,
                    VersionReadyEvent = versionReadyEvent
                };
            }
            finally
            {
                // Disposes the linked source before the time-limit source it was built from.
                cancellation.Dispose();
                versionCreateCancellation.Dispose();
            }
        }
        catch (Exception e)
        {
            try //Sync queue is being released and try to handle exception
            {
                // Cancellations are expected and are not logged as failures.
                if (!(e is OperationCanceledException))
                {
                    e.Log($"Version create event handling failed! File: {getVersionReadyEvent.File}", Logger, this);
                }

                var exceptionProcessor =
                    Context.Services.ServiceScope
                        .Resolve<IExceptionProcessor<File>>(); //exception processor extension

                // A missing file and activity error code 40350 do not mark the file for
                // re-ensuring; any other failure does.
                if (!e.Message.Contains("File to be synced doesn't exist anymore!"))
                {
                    if ((e as ActivityException)?.ErrorCode != 40350L)
                    {
                        (getVersionReadyEvent.File as ManagedFileSystemEntry)?.MarkAsReEnsureNeeded();
                    }
                }

                // Only backup-managed entries get their activity exceptions processed. Every other
                // failure goes straight to finalization.
                var activityException =
                    getVersionReadyEvent.File is { ManagedType: ManagedFileSystemEntryType.Backup }
                        ? e as ActivityException
                        : null;

                var processedException =
                    activityException is not null
                        ? await exceptionProcessor.ProcessActivityExceptionAsync(
                            activityException.AttachSubject(getVersionReadyEvent.File))
                        : null;

                if (processedException is not null)
                {
                    // A retry happens only when the processor returns a result and the inspector
                    // suggests Proceed.
                    var direct = await InspectActivityExceptionAsync(activityException);

                    //So retry is direct to this method
                    if (direct is { SuggestedFlow: ActivityFlow.Proceed })
                    {
                        // The counter lives on the event, so it persists across recursive calls.
                        // Starting from 0, increments 1 through 4 retry, and the fifth failure
                        // falls through to finalization.
                        if (++getVersionReadyEvent.NumberOfRetries < 5)
                        {
                            // The processed result replaces the file, and no new cloud version is
                            // requested on the retry.
                            getVersionReadyEvent.File = processedException;
                            Logger.LogDebug(
                                $"Restarting file sync. {direct.Comments} File: {getVersionReadyEvent.File}");
                            getVersionReadyEvent.CreateNewCloudVersion = false;
                            return await VersionCreateHandlerAsync(getVersionReadyEvent);
                        }
                    }
                }

                //This method handles activity chain.
                await FinalizeSynchronizationAsync(uploadTask, Task.FromException(e),
                    versionReadyEvent ?? getVersionReadyEvent);

                // An empty item tells the caller that nothing is to be uploaded; the failure has
                // already been finalized.
                return new UploadQueueItem();
            }
            catch (Exception ex) //If exception handling logic fails potentially it will terminate entire service
            {
                try
                {
                    //Unsuccessful version create
                    var aggregateException = new AggregateException(e, ex);
                    // Both the original failure and the handler's own failure are logged together
                    // before finalizing with them.
                    aggregateException.Log(
                        $"Version create exception handling failed! File: {getVersionReadyEvent.File}", Logger, this);

                    await FinalizeSynchronizationAsync(uploadTask, Task.FromException(aggregateException),
                        versionReadyEvent ?? getVersionReadyEvent);
                }
                catch (Exception finalizationException) //whatever happens returning result is required
                {
                    // Last resort: this is only logged, so the method can still return a result.
                    new AggregateException(e, ex, finalizationException).Log(
                        $"Unsuccessful version create finalization failed! Sync of folder will never be completed. A service restart is required. File: {getVersionReadyEvent.File}",
                        Logger, this);
                }
            }

            // Reached only after the exception handling itself failed, with or without a
            // successful finalization.
            return new UploadQueueItem();
        }
    }
}
