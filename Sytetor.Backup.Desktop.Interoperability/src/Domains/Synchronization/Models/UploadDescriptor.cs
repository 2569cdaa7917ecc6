/*
 * Routes each upload step for either a file or its signature to the matching stream API call,
 * chosen by UploadFileType. For a file, the upload id, parts, current part and progress are read
 * from and written to the shared UploadTask. For a signature, these values live only in this
 * descriptor's private fields. Each async method awaits the client and returns its result
 * unchanged.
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
    public class UploadDescriptor : IUploadDescriptor
    {
        private readonly IStreamApiClient _streamApiClient;
        private readonly ISynchronizationConfiguration _config;
        /// <summary>
        /// The signature part list is created on the first read of Parts, while file uploads use
        /// UploadTask.PartInfos.
        /// </summary>
        private List<PartInfo> _uploadParts = null;
        /// <summary>
        /// _uploadId, _currentPart and _progress are used only for signature uploads.
        /// </summary>
        private string _uploadId;
        private int _currentPart;
        private double _progress;


        public UploadDescriptor(IStreamApiClient streamApiClient, ISynchronizationConfiguration config, UploadFileType uploadFileType, UploadTask uploadTask)
        {
            _streamApiClient = streamApiClient;
            _config = config;
            UploadFileType = uploadFileType;
            UploadTask = uploadTask;
        }

        #region Implementation of IUploadDescriptor

        public UploadFileType UploadFileType { get; }

        public UploadTask UploadTask { get; }

        public bool? IsUploadSuccessful { get; set; }

        public Func<UploadTask, Task<UploadTask>> UploadProgressHandler { get; set; }

        /// <summary>
        /// Files go to UploadFileAsync along with the compressContent flag. Signatures go to
        /// UploadSignatureAsync, which does not receive that flag.
        /// </summary>
        public async Task<string> UploadFileAsync(string operationId, Stream file, bool compressContent, CancellationToken ct = default)
        {
            return UploadFileType == UploadFileType.File
                ? await _streamApiClient.UploadFileAsync(operationId, file, compressContent, ct)
                : await _streamApiClient.UploadSignatureAsync(operationId, file, ct);
        }

        /// <summary>
        /// Starts a multipart upload on the file or signature endpoint and returns the string the
        /// client gives back.
        /// </summary>
        public async Task<string> InitMultiPartUploadAsync(string operationId, CancellationToken ct = default)
        {
            return UploadFileType == UploadFileType.File
                ? await _streamApiClient.InitMultiPartUploadAsync(operationId, ct)
                : await _streamApiClient.InitMultiPartSignatureUploadAsync(operationId, ct);
        }

        /// <summary>
        /// Sends one part to the file or signature part endpoint, and the part's details travel
        /// inside partInfo.
        /// </summary>
        public async Task<string> UploadPartAsync(UploadPartInfo partInfo, CancellationToken ct = default)
        {
            return UploadFileType == UploadFileType.File
                ? await _streamApiClient.UploadPartAsync(partInfo, ct)
                : await _streamApiClient.UploadSignaturePartAsync(partInfo, ct);
        }

        /// <summary>
        /// Returns the client's success flag for completing a file or signature multipart upload.
        /// </summary>
        public async Task<bool> FinalizeUploadAsync(FinalizeUploadInfo info, CancellationToken ct = default)
        {
            return UploadFileType == UploadFileType.File
                ? await _streamApiClient.FinalizeUploadAsync(info, ct)
                : await _streamApiClient.FinalizeSignatureUploadAsync(info, ct);
        }

        public async Task<bool> CancelMultipartUploadAsync(string operationId, string uploadId, CancellationToken ct = default)
        {
            // The client returns no result, so this method always reports true once the call
            // returns without throwing.
            if (UploadFileType == UploadFileType.File)
                await _streamApiClient.CancelMultipartUploadAsync(operationId, uploadId, ct);
            else
                await _streamApiClient.CancelMultipartSignatureUploadAsync(operationId, uploadId, ct);

            return true;

        }

        public long Id => UploadTask.Id;

        public string OperationId => UploadTask.OperationId;


        /// <summary>
        /// For a file, the id is read from and written to UploadTask, so anything holding that task
        /// sees it. For a signature, the id stays local to this descriptor.
        /// </summary>
        public string UploadId
        {
            get => UploadFileType == UploadFileType.File
                ? UploadTask.UploadId
                : _uploadId;
            set
            {
                if (UploadFileType == UploadFileType.File)
                    UploadTask.UploadId = value;
                else
                    _uploadId = value;
            }
        }

        /// <summary>
        /// A null UploadTask.File yields null here instead of throwing.
        /// </summary>
        public string OriginalFilePath => UploadFileType == UploadFileType.File
            ? UploadTask.File?.Path
            : UploadTask.SignaturePath;

        /// <summary>
        /// Unlike OriginalFilePath, this turns a null signature path into an empty string.
        /// </summary>
        public string VersionPath => UploadFileType == UploadFileType.File
            ? UploadTask.VersionPath
            : UploadTask.SignaturePath ?? "";

        /// <summary>
        /// One less than the configured maximum number of parts per file; for example, a maximum of
        /// 10 gives a capacity of 9.
        /// </summary>
        public int PartQueueCapacity => _config.MaxPartCountPerFile - 1;


        /// <summary>
        /// A signature's list is created on first access and reused after that.
        /// </summary>
        public List<PartInfo> Parts => UploadFileType == UploadFileType.File
            ? UploadTask.PartInfos
            : _uploadParts ?? (_uploadParts = new List<PartInfo>());

        public long PartitionLength => UploadTask.PartionLength;

        /// <summary>
        /// CurrentPart and Progress follow the same split as UploadId: backed by the task for files
        /// and by fields for signatures.
        /// </summary>
        public int CurrentPart
        {
            get => UploadFileType == UploadFileType.File
                ? UploadTask.CurrentPart
                : _currentPart;
            set
            {
                if (UploadFileType == UploadFileType.File)
                    UploadTask.CurrentPart = value;
                else
                    _currentPart = value;
            }
        }

        public double Progress
        {
            get => UploadFileType == UploadFileType.File
                ? UploadTask.Progress
                : _progress;
            set
            {
                if (UploadFileType == UploadFileType.File)
                    UploadTask.Progress = value;
                else
                    _progress = value;
            }
        }

        #endregion
    }
}
