/*
 * Builds the request, descriptor, task, event and queue-item objects used by synchronization,
 * mostly by copying values from their arguments. Upload tasks draw their part length from the
 * shared configuration, and the standard upload descriptor is also given that configuration. The
 * same upload task can then be wrapped in a queue item, passed to an upload descriptor, or
 * summarised as a SynchronizationInfo.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Synchronization.Factories;

public class SynchronizationObjectFactory : ObjectFactory, ISynchronizationObjectFactory
{
    /// <summary>
    /// Supplies PartLength and UsnPartLength when upload tasks are built, and is passed to every
    /// standard UploadDescriptor.
    /// </summary>
    private readonly ISynchronizationConfiguration _config;
    public SynchronizationObjectFactory(ISynchronizationConfiguration config)
    {
        _config = config;
    }
    /// <summary>
    /// Always requests a Version download and copies the destination, file and operation id from
    /// the event; no cancellation token is set.
    /// </summary>
    public DownloadRequest CreateDownloadRequest(DownloadEvent de, int numberOfRetries = 0)
    {
        return new DownloadRequest
        {
            Destination = de.Destination,
            File = de.File,
            OperationId = de.OperationId,
            Type = DownloadType.Version,
            NumberOfRetries = numberOfRetries
        };
    }

    /// <summary>
    /// The only overload that takes every field explicitly, including the download type and
    /// cancellation token.
    /// </summary>
    public DownloadRequest CreateDownloadRequest(string operationId, string destination, Interoperability.Domains.DataAccess.Model.File file, DownloadType downloadType,int numberOfRetries = 0, CancellationToken ct = default)
    {
        return new DownloadRequest
        {
            Destination = destination,
            File = file,
            OperationId = operationId,
            Type = downloadType,
            NumberOfRetries = numberOfRetries,
            CancellationToken = ct
        };
    }

    /// <summary>
    /// This overload sets no OperationId, so the request carries the property's default.
    /// </summary>
    public DownloadRequest CreateDownloadRequest(string destination, Interoperability.Domains.DataAccess.Model.File file,
        DownloadType downloadType,int numberOfRetries = 0, CancellationToken ct = default)
    {
        return new DownloadRequest
        {
            Destination = destination,
            File = file,
            Type = downloadType,
            NumberOfRetries = numberOfRetries,
            CancellationToken = ct
        };
    }

    public IUploadDescriptor CreateUploadDescriptor(UploadFileType uploadFileType, UploadTask uploadTask, IStreamApiClient streamApiClient, Func<UploadTask, Task<UploadTask>> uploadTaskSaveHandler)
    {
       // The standard descriptor receives the shared configuration, while the Usn descriptor built
       // below does not; both attach the given handler as UploadProgressHandler.
       return new UploadDescriptor(streamApiClient, _config, uploadFileType, uploadTask){ UploadProgressHandler = uploadTaskSaveHandler};
    }

    /// <summary>
    /// The compile-time type of the client picks this overload over the one above, so passing an
    /// IUsnStreamApiClient yields a UsnUploadDescriptor.
    /// </summary>
    public IUploadDescriptor CreateUploadDescriptor(UploadFileType uploadFileType, UploadTask uploadTask, IUsnStreamApiClient streamApiClient, Func<UploadTask, Task<UploadTask>> uploadTaskSaveHandler)
    {
        return new UsnUploadDescriptor(uploadFileType, uploadTask, streamApiClient)
        {
            UploadProgressHandler = uploadTaskSaveHandler
        };
    }

    /// <summary>
    /// Field-for-field copy of the arguments, with no checks on the part number or length.
    /// </summary>
    public PartInfo CreatePartInfo(string eTag, long length, int partNumber, long taskId)
    {
        return new PartInfo
        {
            ETag = eTag,
            Length = length,
            PartNumber = partNumber,
            TaskId = taskId
        };
    }

    /// <summary>
    /// The ReplyFor cast throws if replyFor is a non-null IEvent that does not implement IMessage.
    /// </summary>
    public SynchronizationEvent CreateSynchronizationEvent(string topic, object source, Interoperability.Domains.DataAccess.Model.File file, bool isSucceeded, string operationId, IEvent replyFor)
    {
        // Each call gets a fresh Guid and a local-time timestamp, so two events for the same file
        // and topic are still distinct.
        return new SynchronizationEvent
        {
            Id = Guid.NewGuid(),
            Date = DateTime.Now,
            File = file,
            IsSucceded = isSucceeded,
            Source = source,
            Topic = topic,
            OperationId = operationId,
            ReplyFor = (IMessage)replyFor
        };
    }

    public SynchronizationInfo CreateSynchronizationInfo(UploadTask task)
    {
        // A task still in Waiting counts as successful here, as does Successful; every other
        // status is reported as not successful. SyncTime is the moment of this call, in local
        // time.
        var sync = new SynchronizationInfo
        {
            FileId = task.FileId,
            FileName = task.File.Name,
            Path = task.File.Path,
            IsSuccessful = task.Status == FileTransferStatus.Successful || task.Status == FileTransferStatus.Waiting,
            Length = task.File.Length,
            Progress = task.Progress,
            SyncTime = DateTime.Now
        };
        // For Usn files with an OriginalPath, the reported path is the original location rather
        // than the file's own path.
        if (!string.IsNullOrEmpty(task.OriginalPath) && task.File.FileVersioningType == Interoperability.Domains.DatabaseBackup.Models.FileVersioningType.Usn)
        {
            sync.Path = task.OriginalPath;
        }

        return sync;
    }

    /// <summary>
    /// TotalPart is the version length divided by the part length, rounded up; for example, a
    /// length of 10 with a part length of 4 gives 10 / 4 = 2 with remainder 2, so 3 parts, while 8
    /// gives exactly 2 parts and 0 gives 0 parts. The part length must not be zero, or the modulo
    /// throws. A blank versionPath falls back to the event's own VersionPath, even though the
    /// length was already worked out without it.
    /// </summary>
    public UploadTask CreateUploadTask(Interoperability.Domains.DataAccess.Model.File file, string operationId, string versionPath,
        string fileHash, string signaturePath = null, VersionReadyEvent uploadRequestEvent = null)
    {
        // The recorded length is used only for real version content. Otherwise the length is read
        // from the file on disk, and a blank or missing path counts as 0 bytes.
        long versionLength = uploadRequestEvent?.LocalVersionInfo?.ContentType == Interoperability.Domains.VersionManagement.Models.VersionContentType.File
            ? uploadRequestEvent.LocalVersionInfo.VersionLength
            : string.IsNullOrWhiteSpace(versionPath) || !System.IO.File.Exists(versionPath) ? 0
            : new System.IO.FileInfo(versionPath).Length;

        // Only Version files use PartLength. Every other versioning type uses the larger
        // UsnPartLength.
        var partLength = file.FileVersioningType == Interoperability.Domains.DatabaseBackup.Models.FileVersioningType.Normal
            ? _config.PartLength
            : _config.UsnPartLength;

        // CurrentPart starts at 1 and UploadId stays null until an upload is started, so the task
        // always begins as a fresh upload.
        var task = new UploadTask
        {
            OperationId = operationId,
            FileHash = fileHash,
            SignaturePath = signaturePath,
            CurrentPart = 1,
            FileId = file.Id,
            File = file,
            PartionLength = partLength,
            Progress = 0,
            TotalPart = versionLength % partLength == 0 ? (int)(versionLength / partLength) : (int)(versionLength / partLength + 1),
            UploadId = null,
            VersionLength = versionLength,
            VersionPath = string.IsNullOrWhiteSpace(versionPath)
                ? uploadRequestEvent?.LocalVersionInfo?.VersionPath
                : versionPath,
            Status = FileTransferStatus.Waiting,
            UploadRequestEvent = uploadRequestEvent,
        };
        // The task is returned in Waiting status with zero progress, ready to be wrapped by
        // CreateSynchronizationQueueItem.
        return task;
    }

    /// <summary>
    /// The version path, hash and signature all come from LocalVersionInfo, which must not be null.
    /// </summary>
    public UploadTask CreateUploadTask(VersionReadyEvent ve)
    {
        return CreateUploadTask(ve.File, ve.OperationId, ve.LocalVersionInfo.VersionPath,
            ve.LocalVersionInfo.VersionHash, ve.LocalVersionInfo.SignaturePath, ve);
    }

    public UploadTask CreateUploadTask(UploadRequest ve)
    {
        // No VersionReadyEvent is passed here, so the version length always comes from the file at
        // VersionPath, or is 0 when that path is blank or missing.
        return CreateUploadTask(ve.File, ve.OperationId, ve.VersionPath, ve.Hash, ve.SignaturePath);
    }

    /// <summary>
    /// Each queue item gets its own CancellationTokenSource, so cancelling one item does not affect
    /// the others.
    /// </summary>
    public SynchronizationQueueItem CreateSynchronizationQueueItem(UploadTask uploadTask, GetVersionReadyEvent syncReasonEvent)
    {
        // A new item starts as WaitingForActivation and records the event that triggered the sync.
        return new SynchronizationQueueItem
        {
            Status = TaskStatus.WaitingForActivation,
            UploadTask = uploadTask,
            SyncReason = syncReasonEvent,
            Cancellation = new CancellationTokenSource()
        };
    }

    public SynchronizationQueueItem CreateSynchronizationQueueItem(UploadTask uploadTask)
    {
        // Same as the overload above, but SyncReason is explicitly null, so code reading the item
        // must allow for a missing reason.
        return new SynchronizationQueueItem
        {
            Status = TaskStatus.WaitingForActivation,
            UploadTask = uploadTask,
            SyncReason = null,
            Cancellation = new CancellationTokenSource()
        };
    }

}
