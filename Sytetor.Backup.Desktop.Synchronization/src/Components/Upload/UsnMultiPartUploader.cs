/*
 * Uploads a local file version to the USN stream API in numbered parts, building on the base
 * multi-part uploader through its override points. Preparing the operation, copying the version
 * content, sending and checking each part, and finalizing are all called by the base class. The
 * version stream and content generator come from the upload task's local version info. Finalizing
 * either commits the operation with the signature stream as metadata or marks it unsuccessful. The
 * uploader's CancellationTokenSource and the signature stream are disposed once finalizing ends.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Stream;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Synchronization.Components.Upload;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Synchronization.Components.Upload
{
    public class UsnMultiPartUploader : MultiPartUploader
    {
        private readonly IUsnStreamApiClient _usnStreamApi;

        public UsnMultiPartUploader(ISynchronizationConfiguration synchronizationConfiguration, IUsnStreamApiClient usnStreamApi, IStreamApiClient streamApi, ISynchronizationHelper synchronizationHelper, IStreamCompressor streamCompressor, ISynchronizationConfiguration config) : base(synchronizationConfiguration,
               streamApi,
               synchronizationHelper,
               streamCompressor,
               config)
        {
            _usnStreamApi = usnStreamApi;
            Name = "Usn multi-part";
        }
        protected override async Task<bool> InitUploadAsync(UploadTask task, CancellationToken ct = default)
        {
            // The base result is not used; only the USN prepare call decides the return value.
            await base.InitUploadAsync(task, ct);

            var initResults = await _usnStreamApi.UploadPrepareAsync(task.OperationId, ct);

            // An empty or whitespace response counts as success, so any returned text makes
            // initialization fail.
            return string.IsNullOrWhiteSpace(initResults);
        }

        protected override IUploadDescriptor CreateUploadDescriptor(UploadFileType uploadFileType, UploadTask uploadTask)
        {
            // Only file uploads get the save handler; every other upload type passes null.
            return ((IComponent<ISynchronizationServiceContext>)SynchronizationHelper).Context.ObjectFactory.CreateUploadDescriptor(uploadFileType, uploadTask, _usnStreamApi, uploadFileType == UploadFileType.File ? UploadTaskSaveHandler : null);
        }

        protected override Task<Stream?> GetVersionStreamAsync(IUploadDescriptor uploadDescriptor)
        {
            return Task.FromResult<Stream?>(uploadDescriptor.UploadTask.UploadRequestEvent.LocalVersionInfo.VersionStream);
        }

        protected override async Task<long> CopyVersionContentAsync(IUploadDescriptor uploadDescriptor, Stream versionStream, Stream destination, CancellationToken cancellationToken)
        {
            try
            {
                return await uploadDescriptor.UploadTask.UploadRequestEvent.LocalVersionInfo.VersionContentGenerator(versionStream, destination, cancellationToken);
            }
            catch (Exception)
            {
                // Signals the uploader's shared token source before rethrowing the original
                // exception unchanged.
                CancellationTokenSource.Cancel();
                throw;
            }
        }

        protected override async Task<bool> UploadPartAsync(IUploadDescriptor uploadDescriptor, UploadPartInfo uploadPart, CancellationToken cancellationToken)
        {
            // Disposes content left on the part by an earlier attempt, then reopens the part file
            // from disk for reading.
            uploadPart.PartContent?.Dispose();
            uploadPart.PartContent = new FileStream(uploadPart.PartPath, FileMode.Open, FileAccess.Read);

            // Hashing reads the first Length bytes and moves the stream position, so the rewind
            // below is needed or the upload would start mid-file.
            string md5Hash = uploadPart.PartContent.CalculatePartHashWithMd5Algorithm(uploadPart.Length);

            uploadPart.PartContent.Seek(0, SeekOrigin.Begin);
            var eTag = await _usnStreamApi.UploadMultipartAsync(uploadDescriptor.OperationId, uploadPart.PartContent, uploadPart.PartNumber, false, cancellationToken);

            // Strips quotes and backslashes, so a returned value such as "\"abc\"" becomes abc
            // before it is checked.
            eTag = eTag?.Replace("\"", "").Replace("\\", "");

            // The cleaned eTag must parse as a Guid, otherwise the part fails without comparing
            // hashes.
            if (string.IsNullOrWhiteSpace(eTag) || !Guid.TryParse(eTag, out Guid newPartId))
            {
                Logger.LogError("Stream checksum Unidentified eTag: {eTag}, operation: {operationId}, partNumber: {partNumber}", eTag, uploadDescriptor.OperationId, uploadPart.PartNumber);
                return false;
            }

            // The comparison is exact and case-sensitive, so the local hash text must match the
            // eTag character for character.
            if (md5Hash != eTag)
            {
                Logger.LogError("Stream uploaded part checksum did not match. eTag: {eTag}, localHash:{md5Hash}, operation: {operationId}, partNumber: {partNumber}", eTag, md5Hash, uploadDescriptor.OperationId, uploadPart.PartNumber);
                return false;
            }

            var partInfo = new PartInfo()
            {
                PartNumber = uploadPart.PartNumber,
                Length = uploadPart.Length,
                UploadedAt = DateTime.Now,
                Progress = uploadPart.Progress,
            };

            // Parts are recorded on the descriptor only after both checks pass.
            uploadDescriptor.Parts.Add(partInfo);

            return true;
        }

        protected override Task<bool?> UploadSignatureAsync(IUploadDescriptor uploadDescriptor, CancellationToken ct = default)
        {
            // Returns null rather than true or false; the signature is sent later as metadata when
            // finalizing.
            return Task.FromResult<bool?>(null);
        }

        protected override async Task<bool> FinalizeUpload(IUploadDescriptor uploadDescriptor, CancellationToken ct = default)
        {
            try
            {
                var isOK = await FinalizeUsnUpload(uploadDescriptor, ct);

                // Gives at most four finalize calls in all, one after another with no delay
                // between them.
                for (int retryCount = 0; !isOK && retryCount < 3; retryCount++)
                {
                    isOK = await FinalizeUsnUpload(uploadDescriptor, ct);
                }

                // Throws when every attempt returned false, so the caller never sees a false
                // result here.
                isOK.ThrowIf(false, $"{uploadDescriptor.UploadTask.File.Name} Throwed a error white finilaze");

                return isOK;
            }
            finally
            {
                // Runs whether finalizing succeeded or threw, so neither the token source nor the
                // signature stream can be reused afterwards.
                CancellationTokenSource?.Dispose();
                uploadDescriptor.UploadTask.UploadRequestEvent.LocalVersionInfo.SignatureStream?.Dispose();
            }
        }

        public async Task<bool> FinalizeUsnUpload(IUploadDescriptor uploadDescriptor, CancellationToken ct = default)
        {
            bool result = false;

            try
            {
                // A null success flag counts as unsuccessful, and then no metadata is sent.
                Stream? metaDataStream = uploadDescriptor.IsUploadSuccessful.GetValueOrDefault(false) ? uploadDescriptor.UploadTask.UploadRequestEvent.LocalVersionInfo.SignatureStream : null;
                try
                {
                    // The API client disposes the stream it sends, so each attempt sends a copy and
                    // the signature stream stays readable for a retry.
                    Stream? metaDataCopy = null;
                    if (metaDataStream != null)
                    {
                        // Rewinding lets each retry copy the whole signature; a stream that cannot
                        // seek is copied from wherever it currently stands.
                        if (metaDataStream.CanSeek) metaDataStream.Seek(0, SeekOrigin.Begin);
                        metaDataCopy = new MemoryStream();
                        await metaDataStream.CopyToAsync(metaDataCopy, ct);
                    }
                    // The successful path sends the copy of the signature, and the unsuccessful
                    // path sends only the operation id.
                    result = uploadDescriptor.IsUploadSuccessful.GetValueOrDefault(false)
                        ? await _usnStreamApi.UploadMultipartFinalizeAsSuccessfulAsync(uploadDescriptor.OperationId, metaDataCopy, false, ct)
                        : await _usnStreamApi.UploadMultipartFinalizeAsUnsuccessfulAsync(uploadDescriptor.OperationId, ct);
                }
                finally
                {
                    // Disposes the signature stream once finalizing succeeds; otherwise it is kept for a retry.
                    if (metaDataStream != null && result) await metaDataStream.DisposeAsync();
                }
            }
            catch (Exception exc)
            {
                // Exceptions are logged at debug level and turned into false, which lets the retry
                // loop in FinalizeUpload try again.
                Logger.LogDebug(exc.ToString());
                result = false;
            }

            return result;
        }
    }
}
