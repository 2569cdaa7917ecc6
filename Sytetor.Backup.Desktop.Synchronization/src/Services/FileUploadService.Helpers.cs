/*
 * Helper steps for the upload service. They finish a synchronization after its upload task ends,
 * build synchronization queue items through the context's object factory, and load the upload
 * tasks of one file. They also save upload-task changes, stop versioning work when cancellation is
 * requested, and make sure the newest cloud version of a backup file records the actual compressed
 * length. The cloud-length check changes the file's cloud data in place before it compares
 * lengths.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Synchronization.Models;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;

namespace Sytetor.Backup.Desktop.Synchronization.Services;

public partial class FileUploadService : ServiceBase<ISynchronizationServiceContext>, IFileUploadService, IExceptionInspector<UploadTask>
{
    private async Task CompleteSynchronizationAsync(Task task, UploadTask uploadTask, SynchronizationQueueItem syncItem)
    {
        // Only a faulted task can lead to a stop; a cancelled task has no Exception, so it never
        // does.
        var shouldStop = !task.IsCompletedSuccessfully && task.Exception != null;
        if (shouldStop)
        {
            // The exception inspector decides the outcome: the stop holds only when it suggests
            // Cancel, and a null directive clears it.
            var directive = await InspectActivityExceptionAsync(task.Exception!);
            shouldStop = directive != null && directive.SuggestedFlow == ActivityFlow.Cancel;
        }

        // The whole queue item is cancelled only for error code 40400 on a task with no file or a
        // non-Backup file, and only if it is not already cancelled.
        if (shouldStop
            && task.Exception!.GetBaseException() is ActivityException<UploadTask> activityException
            && activityException.ErrorCode == 40400L
            && (uploadTask.File == null || uploadTask.File.ManagedType != ManagedFileSystemEntryType.Backup)
            && !syncItem.Cancellation.IsCancellationRequested)
            syncItem.Cancellation.Cancel();

        // Finalization runs after every outcome, with the original task passed in so it can see
        // the failure.
        await FinalizeSynchronizationAsync(uploadTask, task, null);

        // The log message follows the status that finalization left on the upload task.
        if (uploadTask.Status == FileTransferStatus.Successful)
            Logger.LogDebug("A previously failing synchronization has been completed successfully: {uploadTask}..", uploadTask);
        else
            Logger.LogDebug("Unable to recover from a {uploadTaskStatus} upload task.", uploadTask.Status);
    }

    private SynchronizationQueueItem CreateQueueItem(UploadTask uploadTask, GetVersionReadyEvent getVersionReadyEvent)
    {
        return Context.ObjectFactory.CreateSynchronizationQueueItem(uploadTask, getVersionReadyEvent);
    }

    private SynchronizationQueueItem CreateQueueItem(UploadQueueItem uploadQueueItem)
    {
        // The cast throws InvalidCastException if the queued event is not a GetVersionReadyEvent.
        return Context.ObjectFactory.CreateSynchronizationQueueItem(
            uploadQueueItem.UploadTask,
            (GetVersionReadyEvent)uploadQueueItem.VersionReadyEvent);
    }

    private void LogVersioningTimeout(GetVersionReadyEvent getVersionReadyEvent)
    {
        Logger.LogDebug("Timeout during versioning of monitored file: {File}", getVersionReadyEvent.File);
    }

    private async Task<IEnumerable<UploadTask>> QueryUploadTasksOfFileAsync(
        IRepository<UploadTask, long> repository,
        GetVersionReadyEvent getVersionReadyEvent)
    {
        // ToList runs the lazy query here, so callers get results that are already loaded.
        return (await repository.QueryLazyAsync(uTask => uTask.FileId == getVersionReadyEvent.File.Id)).ToList();
    }

    private void ThrowIfVersioningCancelled(CancellationToken cancellationToken, GetVersionReadyEvent getVersionReadyEvent)
    {
        // Returns quietly unless the given token is cancelled or the service has stopped.
        if (!cancellationToken.IsCancellationRequested && !IsStopped())
            return;

        CancellationToken token;
        // The exception carries the service's token first, then the event's token; if the stop
        // came only from IsStopped, it carries the default token.
        if (CancellationTokenSource.IsCancellationRequested)
            token = CancellationTokenSource.Token;
        else if (getVersionReadyEvent.CancellationToken.IsCancellationRequested)
            token = getVersionReadyEvent.CancellationToken;
        else
            token = default;

        throw new OperationCanceledException(token);
    }

    private async Task<UploadTask> UpdateUploadTaskAsync(UploadTask uploadTaskParameter)
    {
        await _uploadTaskRepo.UpdateAsync(uploadTaskParameter, options =>
        {
            // Saves only the upload task row and leaves its referenced entities untouched.
            options.UpdateReferencedEntities = false;
        });
        return uploadTaskParameter;
    }

    private async Task<bool> VerifyCloudVersionLengthAsync(UploadQueueItem uploadQueueItem, long compressedLength)
    {
        var file = ((GetVersionReadyEvent)uploadQueueItem.VersionReadyEvent).File;

        // For USN files, cloud data is reloaded and versions are sorted newest first; a null reply
        // keeps the cached versions.
        if (file.FileVersioningType == FileVersioningType.Usn)
        {
            var cloudFile = await _usnFileApiClient.GetAsync(file.CloudId!.Value);
            if (cloudFile != null)
            {
                file.CloudFile = cloudFile;
                file.CloudVersions = cloudFile.Versions.OrderByDescending(version => version.VersionNumber).ToList();
            }
        }

        // With no cloud versions, or a matching length, there is nothing to fix and the check
        // passes.
        var latestVersion = file.CloudVersions?.MaxBy(item => item.VersionNumber);
        if (latestVersion == null || latestVersion.Length == compressedLength)
            return true;

        // Other managed types pass even when the lengths differ; only email, database and plain
        // backups are corrected.
        if (!file.ManagedType.HasFlag(ManagedFileSystemEntryType.EmailBackup)
            && file.ManagedType != ManagedFileSystemEntryType.DatabaseBackup
            && file.ManagedType != ManagedFileSystemEntryType.Backup)
            return true;

        Logger.LogDebug(
            $"Updating cloud file and version info due to changed actual version length. File: '{file}'. " +
            $"Local Length: {file.Length}, Cloud Length: {latestVersion.Length}, Actual version length: {compressedLength}");

        // One of the branches below always matches the types kept by the filter above.
        long updatedLength = 0L;
        if (file.ManagedType == ManagedFileSystemEntryType.Backup)
        {
            updatedLength = (await _versionApi.UpdateFileVersionAsync(file, new FileVersion
            {
                Id = latestVersion.Id,
                Length = compressedLength,
                RealLength = latestVersion.RealLength,
            })).Length;
        }
        else if (file.ManagedType == ManagedFileSystemEntryType.DatabaseBackup)
        {
            // Database versions send the local file length as RealLength, while the other branches
            // keep the cloud version's RealLength.
            var request = new DatabaseBackupFileVersionCreateRequest
            {
                Id = latestVersion.Id,
                FileId = file.CloudId!.Value,
                Length = compressedLength,
                RealLength = file.Length,
            };
            // Normal versioning uses the SQL file-version endpoint, and any other versioning type
            // uses the USN version client.
            updatedLength = file.FileVersioningType == FileVersioningType.Normal
                ? (await _databaseBackupApiClient.UpdateSqlFileVersionAsync(file, request)).Length
                : (await _usnVersionApiClient.UpdateAsync(file, request)).Length;
        }
        else if (file.ManagedType.HasFlag(ManagedFileSystemEntryType.EmailBackup))
        {
            updatedLength = (await _emailBackupApiClient.UpdatePstFileVersionAsync(new FileVersion
            {
                Id = latestVersion.Id,
                Length = compressedLength,
                RealLength = latestVersion.RealLength,
            })).Length;
        }

        // The check passes only if the server echoes the new length: for a compressed length of
        // 1200, a reply of 1200 gives true and a reply of 1000 gives false.
        return updatedLength == compressedLength;
    }
}
