/*
 * Declares the factory for synchronization objects: upload parts, upload tasks, synchronization
 * info and events, download requests, upload descriptors and queue items. Upload tasks can be
 * built from raw file data, a VersionReadyEvent or an UploadRequest. Download requests come from a
 * DownloadEvent or from an explicit destination and file. File is aliased to the data-access
 * model, not System.IO.File.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Factory;
public interface ISynchronizationObjectFactory : IObjectFactory
{ 

        PartInfo CreatePartInfo(string eTag, long length, int partNumber, long taskId);
        /// <summary>
        /// signaturePath and uploadRequestEvent default to null, so only the first four arguments
        /// are required.
        /// </summary>
        UploadTask CreateUploadTask(File file, string operationId, string versionPath,
            string fileHash, string signaturePath = null, VersionReadyEvent uploadRequestEvent = null);
        UploadTask CreateUploadTask(VersionReadyEvent ve);
        UploadTask CreateUploadTask(UploadRequest ve);
        SynchronizationInfo CreateSynchronizationInfo(UploadTask task);

        SynchronizationEvent CreateSynchronizationEvent(string topic, object source, File file, bool isSucceeded, string
            operationId, IEvent replyFor);

        DownloadRequest CreateDownloadRequest(DownloadEvent de, int numberOfRetries = 0);

        /// <summary>
        /// This overload has no operation id; the next one takes it before the destination.
        /// </summary>
        DownloadRequest CreateDownloadRequest(string destination, File file, DownloadType downloadType,
            int numberOfRetries = 0, CancellationToken ct = default);

        DownloadRequest CreateDownloadRequest(string operationId, string destination, File file,
            DownloadType downloadType, int numberOfRetries = 0, CancellationToken ct = default);
        /// <summary>
        /// These two overloads differ only in the client type, IStreamApiClient versus
        /// IUsnStreamApiClient.
        /// </summary>
        IUploadDescriptor CreateUploadDescriptor(UploadFileType uploadFileType, UploadTask uploadTask, IStreamApiClient streamApiClient, Func<UploadTask, Task<UploadTask>> uploadTaskSaveHandler);
        IUploadDescriptor CreateUploadDescriptor(UploadFileType uploadFileType, UploadTask uploadTask, IUsnStreamApiClient streamApiClient, Func<UploadTask, Task<UploadTask>> uploadTaskSaveHandler);
        SynchronizationQueueItem CreateSynchronizationQueueItem(UploadTask uploadTask, GetVersionReadyEvent syncReasonEvent);
        SynchronizationQueueItem CreateSynchronizationQueueItem(UploadTask uploadTask);
    }
