/*
 * Uploads one file version in a single request. StartNewAsync reads the version file through a
 * progress-reporting stream and compresses it into memory with the configured algorithm. It
 * uploads the result and compares the tag the server returns with a local MD5 of the compressed
 * bytes. Only after that check passes does UploadSignatureAsync send the signature file, if there
 * is one. Failures from either step go through HandleUploadExceptionAsync, whose directive decides
 * between retry, rethrow and cancelling the shared token source. Logger, UploadTaskSaveHandler and
 * UploadExceptionHandlerAsync are called without null checks, so they must be set before an upload
 * starts.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Components.Upload;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using ISynchronizationConfiguration = Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models.ISynchronizationConfiguration;
using Sytetor.Backup.Desktop.Synchronization.Tools.Streams;
using Sytetor.Backup.Desktop.Interoperability.Base.Factories;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Services.FileSystem.Services;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.Synchronization.Components.Upload
{
    public class SinglePartUploaderSimple : Interoperability.Base.Encapsulation.Component.ComponentBase, IFileUploader
    {
        private readonly IStreamApiClient _streamApi;
        private readonly ISynchronizationConfiguration _config;
        private readonly ISynchronizationHelper _synchronizationHelper;
        protected readonly IStreamCompressor _streamCompressor;
        /// <summary>
        /// Shared with InitUploadAsync and EndUploadAsync, which replace it with a fresh source,
        /// and with HandleUploadExceptionAsync, which cancels it on a Cancel directive;
        /// StartNewAsync itself checks only its own ct argument.
        /// </summary>
        protected CancellationTokenSource CancellationTokenSource = new();

        /// <summary>
        /// Receives every upload failure wrapped as an ActivityException; the directive it returns
        /// drives the retry, cancel or rethrow choice.
        /// </summary>
        public Func<Exception, Task<ActivityDirective>> UploadExceptionHandlerAsync { get; set; }
        /// <summary>
        /// Persists the task and returns the instance to continue with; StartNewAsync reassigns its
        /// task variable from the result.
        /// </summary>
        public Func<UploadTask, Task<UploadTask>> UploadTaskSaveHandler { get; set; }
        /// <summary>
        /// Told the compressed size before the upload begins; called only when set, and waited on
        /// synchronously.
        /// </summary>
        public Func<long, Task<bool>> CloudFileSaveHandler { get; set; }
        public ILogger Logger { get; set; }
        public CompressionAlgorithm CompressionAlgorithm { get; set; }

        public SinglePartUploaderSimple(IStreamApiClient streamApi, ISynchronizationHelper synchronizationHelper, IStreamCompressor streamCompressor, ISynchronizationConfiguration config)
        {
            _streamApi = streamApi;
            _synchronizationHelper = synchronizationHelper;
            _streamCompressor = streamCompressor;
            _config = config;
        }

        public virtual async Task StartNewAsync(UploadTask uploadTask, CancellationToken ct = default)
        {
            // Each reported chunk adds to Progress; when a signature will follow, the file counts
            // for 90 percent, so a report of 10 adds 9. Save failures are swallowed so that
            // progress reporting can never abort the upload.
            Func<double, Task> progressHandler = async (x) =>
            {
                if (ct.IsCancellationRequested || !IsRunning()) return;

                uploadTask.Progress += uploadTask.SignaturePath is null
                    ? x
                    : x * 0.9;

                try
                {
                    uploadTask = await UploadTaskSaveHandler(uploadTask);
                }
                catch
                {
                }
            };
            // The descriptor flag is true only when the task already has a non-blank UploadId;
            // only the file descriptor gets the save handler.
            var descriptor = new SynchronizationDescriptor(!string.IsNullOrWhiteSpace(uploadTask.UploadId))
            {
                Name = "Single-part",
                FileDescriptor = _synchronizationHelper.Context.ObjectFactory.CreateUploadDescriptor(UploadFileType.File, uploadTask, _streamApi, this.UploadTaskSaveHandler),
                SignatureDescriptor = _synchronizationHelper.Context.ObjectFactory.CreateUploadDescriptor(UploadFileType.Signature, uploadTask, _streamApi, null)
            };

            // Returns quietly, without touching the status, when cancelled or when the component
            // is not running.
            if (ct.IsCancellationRequested || !IsRunning())
            {
                return;
            }

            try
            {
                uploadTask.Status = FileTransferStatus.Uploading;
                uploadTask = await UploadTaskSaveHandler(uploadTask);

                // FileShare.ReadWrite lets other writers keep the file open while it is read.
                await using FileStream stream = new FileStream(uploadTask.VersionPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                await using ProgressStream progress = new ProgressStream(stream) { ProgressAsync = progressHandler };

                // Compression consumes the whole progress stream, so file progress is reported
                // while compressing; the returned stream's Length is the compressed size sent to
                // the server.
                await using var memoryStream = await _streamCompressor.CompressAsync(progress, options =>
                {
                    options.Algorithm = CompressionAlgorithm;
                });

                var fileSize = memoryStream.Length;
                var md5Hash = memoryStream.CalculateFileHashWithMd5Algorithm(); ;
                // Keeps only the text before the first dash, the same reduction applied to the
                // eTag, so the two compare in the same form.
                md5Hash = md5Hash?.Split("-").FirstOrDefault();
                // Rewinds so that the upload sends from the first byte, wherever hashing left the
                // position.
                memoryStream.Seek(0, SeekOrigin.Begin);
                CloudFileSaveHandler?.Invoke(fileSize).ConfigureAwait(false).GetAwaiter().GetResult();

                var eTag = await _streamApi
                    .UploadFileAsync(uploadTask.OperationId, memoryStream, false, ct);

                // Set to true only if nothing has set it yet; the checks below may turn it to
                // false.
                descriptor.FileDescriptor.IsUploadSuccessful ??= true;

                // Strips quotes and backslashes and keeps the first dash-separated part, so a
                // returned "\"abc-2\"" becomes abc.
                eTag = eTag?.Replace("\"", "").Replace("\\", "");
                eTag = eTag?.Split("-")?.FirstOrDefault();

                // A 32-hex-digit MD5 string parses as an undashed Guid, so anything else is
                // treated as an unidentified checksum; a parsable tag must then equal the local
                // hash exactly, as case-sensitive text.
                if (string.IsNullOrWhiteSpace(eTag) || !Guid.TryParse(eTag, out var _))
                {
                    Logger.LogError("Stream checksum Unidentified. eTag: {eTag}, operation: {operationId}, file: {file} ", eTag, uploadTask.OperationId, $"{uploadTask.File?.Id ?? uploadTask.FileId}-{uploadTask.File?.Path ?? uploadTask.VersionPath}");

                    descriptor.FileDescriptor.IsUploadSuccessful = false;
                }
                else if (md5Hash != eTag)
                {
                    Logger.LogError("Stream upload part checksum fail! Tag: {eTag}, localHash: {md5Hash}, operation: {operationId}, file: {file}", eTag, md5Hash, uploadTask.OperationId, $"{uploadTask.File?.Id ?? uploadTask.FileId}-{uploadTask.File?.Path ?? uploadTask.VersionPath}");

                    descriptor.FileDescriptor.IsUploadSuccessful = false;
                }

                // The signature is attempted only after a verified file upload; otherwise its
                // result keeps whatever value the descriptor was created with.
                if (descriptor.FileDescriptor.IsUploadSuccessful == true)
                {
                    var signatureDescriptor = descriptor.SignatureDescriptor;
                    signatureDescriptor.IsUploadSuccessful = await UploadSignatureAsync(descriptor.SignatureDescriptor, ct);
                }

                Logger.LogDebug("Overall single-part synchronization result: File:{file}, isUploadSuccessful:{isUploadSuccessful}, isSignatureUploadSuccessful:{isSignatureUploadSuccessful} ", $"{uploadTask.File?.Id ?? uploadTask.FileId}-{uploadTask.File?.Path ?? uploadTask.VersionPath}", descriptor.FileDescriptor.IsUploadSuccessful, $"{descriptor.SignatureDescriptor.IsUploadSuccessful?.ToString() ?? "True (no signature upload needed)"}");

                // Runs before the result checks so that the token source is reset whether the
                // upload passed or failed.
                await EndUploadAsync(uploadTask, ct);

                // A null or false file result fails; a null signature result means no signature,
                // so only an explicit false fails. These throws land in the catch below like any
                // other failure.
                if (descriptor.FileDescriptor.IsUploadSuccessful is not true)
                    throw new Exception("Single-part upload failed!");
                else if (descriptor.SignatureDescriptor.IsUploadSuccessful == false)
                    throw new Exception("Single-part signature upload failed!");
            }
            catch (Exception exx)
            {
                Logger.LogError(exx, "Single part upload failed for file: {BackupFile}", uploadTask?.File);
                // The counter lives on the task, so it starts at 0 and gives retries at 1 and 2,
                // then rethrows at 3: three attempts at most. A retry re-enters from the start and
                // returns normally if it succeeds.
                var activity = await HandleUploadExceptionAsync(exx, uploadTask);
                if (activity is not null && activity.SuggestedFlow == ActivityFlow.Retry)
                {
                    if (++uploadTask.FileUploadRetryNumber <= 2 && !ct.IsCancellationRequested)
                    {
                        Logger.LogDebug("Retrying failed upload for single-part file: {uploadTaskFile}", uploadTask?.File);
                        await StartNewAsync(uploadTask, ct);
                    }
                    else
                    {
                        await EndUploadAsync(uploadTask, ct);
                        throw;
                    }
                }
                else
                {
                    await EndUploadAsync(uploadTask, ct);
                    throw;
                }
            }
        }

        /// <summary>
        /// A null source is treated as cancelled and replaced. The result depends only on whether
        /// the passed task has an UploadId after saving; the saved instance returned by the handler
        /// is ignored.
        /// </summary>
        protected virtual async Task<bool> InitUploadAsync(UploadTask task, CancellationToken ct = default)
        {
            if (CancellationTokenSource?.IsCancellationRequested ?? true)
            {
                CancellationTokenSource?.Dispose();
                CancellationTokenSource = new();
            }

            task.Status = FileTransferStatus.Uploading;
            await UploadTaskSaveHandler(task);
            return task.UploadId is not null;
        }

        /// <summary>
        /// Disposes and replaces the token source unconditionally and always reports true.
        /// </summary>
        protected virtual Task<bool> EndUploadAsync(UploadTask task, CancellationToken ct = default)
        {
            CancellationTokenSource?.Dispose();
            CancellationTokenSource = new();
            return Task.FromResult(true);
        }

        /// <summary>
        /// Returns null when the task has no signature; otherwise returns true or false from the
        /// server reply, or rethrows after the retries run out.
        /// </summary>
        protected virtual async Task<bool?> UploadSignatureAsync(IUploadDescriptor uploadDescriptor, CancellationToken ct = default)
        {
            if (uploadDescriptor.UploadTask.SignaturePath is null) return null; // No signature, not an error

            // Signature bytes add the remaining 10 percent of progress, matching the 90 percent
            // share used for the file.
            Func<double, Task> progressHandler = async (x) =>
            {
                if (ct.IsCancellationRequested || !IsRunning()) return;

                uploadDescriptor.UploadTask.Progress += x * 0.1;

                try
                {
                    await UploadTaskSaveHandler(uploadDescriptor.UploadTask);
                }
                catch
                {
                }
            };

            try
            {
                Logger.LogDebug("Starting signature upload for single-part file: {file}\n\tSignature file path: {uploadDescriptorVersionPath}", uploadDescriptor.UploadTask?.File, uploadDescriptor.VersionPath);
                await using FileStream stream = new FileStream(uploadDescriptor.UploadTask.SignaturePath ?? "", FileMode.Open, FileAccess.Read);
                await using ProgressStream progress = new ProgressStream(stream) { ProgressAsync = progressHandler };

                // The server call happens only while the descriptor result is still null; it
                // counts as success only when the API returns exactly "success".
                uploadDescriptor.IsUploadSuccessful ??= await _streamApi.UploadSignatureAsync(uploadDescriptor.UploadTask.OperationId, progress, ct) == "success";
            }
            catch (Exception ex)
            {
                // The handler runs before logging, so a Cancel directive has already cancelled the
                // shared source by the time the error is written.
                var activity = await HandleUploadExceptionAsync(ex, uploadDescriptor.UploadTask);
                Logger.LogError(ex, "Signature upload failed for single-part file: {BackupFile}", uploadDescriptor.UploadTask?.File);
                if (activity is not null && activity.SuggestedFlow == ActivityFlow.Retry && uploadDescriptor.UploadTask is not null)
                {
                    // Uses a counter separate from the file retries, with the same cap of two
                    // retries.
                    if (++uploadDescriptor.UploadTask.SignatureUploadRetryNumber <= 2 && !ct.IsCancellationRequested)
                    {
                        Logger.LogDebug("Retrying signature upload for single-part file: {taskFile}", uploadDescriptor.UploadTask?.File);
                        return await UploadSignatureAsync(uploadDescriptor, ct);
                    }
                }

                throw;
            }

            // Only delete signature file if upload succeeded
            if (uploadDescriptor.IsUploadSuccessful == true && uploadDescriptor.UploadTask?.UploadRequestEvent?.LocalVersionInfo.VersionType == VersionType.None && uploadDescriptor.UploadFileType == UploadFileType.Signature)
            {
                DeleteSignatureFile(uploadDescriptor.UploadTask);
            }

            return uploadDescriptor.IsUploadSuccessful;
        }

        protected virtual async Task<ActivityDirective> HandleUploadExceptionAsync(Exception exception, UploadTask uploadTask)
        {
            // A non-activity exception is wrapped as a remote, retryable, recoverable upload error
            // that carries the original; either way the task is attached as its subject before the
            // handler sees it.
            var e = exception as ActivityException ?? _streamApi.Context.MessageFactory.CreateActivityException(this, origin: ActivityOrigin.Remote, domain: ActivityDomain.Upload, recommendation: ActivityCharacteristics.Retryable, exceptionType: ActivityExceptionType.Recoverable, errorTime: 0, errorMessage: "", stackTrace: "", exception);
            var activityDirective = await UploadExceptionHandlerAsync(e.AttachSubject(uploadTask));

            // Cancels only this component's own source; the ct passed to StartNewAsync is separate
            // and unaffected.
            if (activityDirective.SuggestedFlow == ActivityFlow.Cancel)
            {
                CancellationTokenSource.Cancel();
            }

            return activityDirective;
        }

        /// <summary>
        /// Deletion errors are logged rather than thrown, so a cleanup failure cannot turn a
        /// successful signature upload into a failure.
        /// </summary>
        private void DeleteSignatureFile(UploadTask task)
        {
            if (task.SignaturePath != null)
            {
                try
                {
                    if(System.IO.File.Exists(task.SignaturePath))
                    {
                        Logger.LogDebug("Signature File is deleting... File Path : {taskSignaturePath}", task.SignaturePath);
                        System.IO.File.Delete(task.SignaturePath);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Failed to delete signature file: {SignaturePath}", task.SignaturePath);
                }
            }
        }
    }
}
