/*
 * Implements the same upload descriptor contract over a different stream client. Every step goes
 * to the same client call whatever the UploadFileType. UploadFileType still decides where the
 * upload id, parts, current part and progress are stored: on the UploadTask for files and in
 * private fields otherwise. Finalization sends the signature stream taken from the task's upload
 * request event, and cancellation finalizes the operation as unsuccessful.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Stream;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models
{
    public class UsnUploadDescriptor : IUploadDescriptor
    {
        private readonly IUsnStreamApiClient _streamApiClient;
        private List<PartInfo> _uploadParts = null;
        private string _uploadId;
        private int _currentPart;
        private double _progress;


        public UsnUploadDescriptor(UploadFileType uploadFileType, UploadTask uploadTask, IUsnStreamApiClient streamApiClient)
        {
            UploadFileType = uploadFileType;
            UploadTask = uploadTask;
            _streamApiClient = streamApiClient;
        }

        #region Implementation of IUploadDescriptor

        public UploadFileType UploadFileType { get; }

        public UploadTask UploadTask { get; }

        public bool? IsUploadSuccessful { get; set; }

        public Func<UploadTask, Task<UploadTask>> UploadProgressHandler { get; set; }


        /// <summary>
        /// Passes compressContent through, unlike the part upload below, which always sends false.
        /// </summary>
        public async Task<string> UploadFileAsync(string operationId, Stream file, bool compressContent, CancellationToken ct = default)
        {
            return await _streamApiClient.UploadAsync(
                operationId: operationId,
                file: file,
                compressContent: compressContent,
                ct: ct);
        }

        /// <summary>
        /// Multipart initialization maps to the client's prepare call, and its string result is
        /// returned unchanged.
        /// </summary>
        public async Task<string> InitMultiPartUploadAsync(string operationId, CancellationToken ct = default)
        {
            return await _streamApiClient.UploadPrepareAsync(operationId, ct);
        }

        /// <summary>
        /// The operation id, part number and content come from partInfo, and compression is always
        /// off for parts.
        /// </summary>
        public async Task<string> UploadPartAsync(UploadPartInfo partInfo, CancellationToken ct = default)
        {
            return await _streamApiClient.UploadMultipartAsync(
                operationId: partInfo.OperationId,
                file: partInfo.PartContent,
                partNumber: partInfo.PartNumber,
                compressContent: false,
                ct: ct);
        }

        /// <summary>
        /// Only the operation id is taken from info. The signature stream is read through
        /// UploadTask.UploadRequestEvent.LocalVersionInfo, so every link in that chain must be
        /// non-null, or a NullReferenceException is thrown.
        /// </summary>
        public async Task<bool> FinalizeUploadAsync(FinalizeUploadInfo info, CancellationToken ct = default)
        {
            return await _streamApiClient.UploadFinalizeAsSuccessfulAsync(
                info.OperationId,
                UploadTask.UploadRequestEvent.LocalVersionInfo.SignatureStream,
                false,
                ct);
        }

        /// <summary>
        /// uploadId is not passed on. Cancellation finalizes the operation as unsuccessful and
        /// returns the client's flag.
        /// </summary>
        public async Task<bool> CancelMultipartUploadAsync(string operationId, string uploadId, CancellationToken ct = default)
        {
            return await _streamApiClient.UploadFinalizeAsUnsuccessfulAsync(
                operationId: operationId,
                ct: ct);
        }

        public long Id => UploadTask.Id;
        public string OperationId => UploadTask.OperationId;


        /// <summary>
        /// Stored on UploadTask for files and in a private field for signatures.
        /// </summary>
        public string UploadId { get => UploadFileType == UploadFileType.File ? UploadTask.UploadId : _uploadId; set { if (UploadFileType == UploadFileType.File) UploadTask.UploadId = value; else _uploadId = value; } }

        public string OriginalFilePath => UploadFileType == UploadFileType.File ? UploadTask.File?.Path : UploadTask.SignaturePath;

        public string VersionPath => UploadFileType == UploadFileType.File ? UploadTask.VersionPath : UploadTask.SignaturePath ?? "";

        /// <summary>
        /// Always 1, independent of any configuration.
        /// </summary>
        public int PartQueueCapacity => 1;


        /// <summary>
        /// A signature's part list is created on first access.
        /// </summary>
        public List<PartInfo> Parts => UploadFileType == UploadFileType.File ? UploadTask.PartInfos : _uploadParts ?? (_uploadParts = new List<PartInfo>());

        public long PartitionLength => UploadTask.PartionLength;

        public int CurrentPart { get => UploadFileType == UploadFileType.File ? UploadTask.CurrentPart : _currentPart; set { if (UploadFileType == UploadFileType.File) UploadTask.CurrentPart = value; else _currentPart = value; } }

        public double Progress { get => UploadFileType == UploadFileType.File ? UploadTask.Progress : _progress; set { if (UploadFileType == UploadFileType.File) UploadTask.Progress = value; else _progress = value; } }

        #endregion
    }
}
