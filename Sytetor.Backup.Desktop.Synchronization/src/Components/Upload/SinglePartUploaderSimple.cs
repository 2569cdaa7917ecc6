/*
 * Uploads one file version to cloud storage in a single request, then its signature file if the
 * task has one. StartNewAsync builds descriptors for file and signature, marks the task in
 * progress, and opens either a stream already held by the upload request or the version file. It
 * then wraps that stream for progress reporting, compresses it, uploads it and checks the returned
 * eTag against a local MD5 of the compressed bytes. Only after the file upload is verified does it
 * call UploadSignatureAsync. Failures pass through HandleUploadExceptionAsync, whose directive
 * chooses a retry (at most two per kind) or a rethrow, and EndUploadAsync disposes the shared
 * CancellationTokenSource.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Components.Upload;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Utility.Streams;
using Domains = Sytetor.Backup.Desktop.Interoperability.Domains;
using Base = Sytetor.Backup.Desktop.Interoperability.Base;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using Sytetor.Backup.Desktop.Synchronization.Tools.Streams;

namespace Sytetor.Backup.Desktop.Synchronization.Components.Upload
{
    /// <summary>
    /// The handler properties are assigned by the caller; StartNewAsync and the progress callbacks
    /// call UploadTaskSaveHandler and UploadExceptionHandlerAsync without null checks, so both must
    /// be set before an upload starts.
    /// </summary>
    public class SinglePartUploaderSimple : ComponentBase, IFileUploader
    {
        private readonly IStreamApiClient _streamApi;
        private readonly ISynchronizationConfiguration _config;
        private readonly ISynchronizationHelper _synchronizationHelper;
        protected readonly IStreamCompressor _streamCompressor;
        /// <summary>
        /// Shared across upload phases and separate from the ct passed to StartNewAsync;
        /// EndUploadAsync disposes it and sets it to null, and EnsureFreshCancellationTokenSource
        /// recreates it.
        /// </summary>
        protected CancellationTokenSource CancellationTokenSource = new CancellationTokenSource();

        public SinglePartUploaderSimple(IStreamApiClient streamApi,
            ISynchronizationHelper synchronizationHelper, IStreamCompressor streamCompressor,
            ISynchronizationConfiguration config)
        {
            _streamApi = streamApi;
            _synchronizationHelper = synchronizationHelper;
            _streamCompressor = streamCompressor;
            _config = config;
        }

        /// <summary>
        /// Receives the ActivityException with the upload task attached; the returned directive's
        /// SuggestedFlow decides between retrying, aborting and rethrowing.
        /// </summary>
        public Func<Exception, Task<ActivityDirective>> UploadExceptionHandlerAsync { get; set; }
        /// <summary>
        /// Persists the task and returns the saved instance, which StartNewAsync uses in place of
        /// its local copy from then on.
        /// </summary>
        public Func<UploadTask, Task<UploadTask>> UploadTaskSaveHandler { get; set; }
        /// <summary>
        /// Given the compressed content length before the upload call; its bool result is not read.
        /// </summary>
        public Func<long, Task<bool>> CloudFileSaveHandler { get; set; }
        public ILogger Logger { get; set; }

        /// <summary>
        /// Copied into the compressor options on every upload.
        /// </summary>
        public CompressionAlgorithm CompressionAlgorithm { get; set; }

        public virtual async Task StartNewAsync(UploadTask uploadTask,
            CancellationToken ct = default(CancellationToken))
        {
            // The descriptor flag is true when the task already carries an UploadId; only the file
            // descriptor gets the save handler, the signature descriptor gets null.
            var descriptor = new SynchronizationDescriptor(!string.IsNullOrWhiteSpace(uploadTask.UploadId))
            {
                Name = "Single-part",
                FileDescriptor = _synchronizationHelper.Context.ObjectFactory.CreateUploadDescriptor(
                    UploadFileType.File, uploadTask, _streamApi, UploadTaskSaveHandler),
                SignatureDescriptor = _synchronizationHelper.Context.ObjectFactory.CreateUploadDescriptor(
                    UploadFileType.Signature, uploadTask, _streamApi, null)
            };

            // Returning here happens before any status change, so a cancelled call leaves the task
            // unchanged.
            if (ct.IsCancellationRequested || !IsRunning()) return;

            Stream fileStream = null;
            try
            {
                // Mark the task as uploading
                uploadTask.Status = FileTransferStatus.InProgress;
                // From here on uploadTask is the instance returned by the save handler.
                uploadTask = await UploadTaskSaveHandler(uploadTask);
                
                #region Prepare File for Upload
                var file = uploadTask.File;

                // Check for pre-existing streams
                fileStream = descriptor.FileDescriptor.UploadTask?.UploadRequestEvent?.LocalVersionInfo
                    ?.VersionStream;
                // A stream held by the upload request is reused; rewinding matters on retry, when
                // the same task comes back with a stream an earlier attempt already read.
                fileStream?.Seek(0, SeekOrigin.Begin);

                // The check applies only to Self versions; other EmailBackup version types without
                // a stream fall through and open VersionPath.
                if (file != null && file.ManagedType.HasFlag(Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.EmailBackup)
                    && uploadTask.UploadRequestEvent.LocalVersionInfo.VersionType ==
                    Domains.VersionManagement.Models.VersionType.Self && fileStream == null)
                {
                    // EmailBackup files cannot be recreated from archive - stream must exist
                    throw new
                        InvalidOperationException($"Cannot open EmailBackup file '{descriptor.FileDescriptor.UploadTask.VersionPath}' directly. " +
                                                  $"The VSS stream was disposed and a new version must be created. " +
                                                  $"This typically happens during upload retry scenarios.");
                }

                // Create the fileStream
                fileStream ??=
                    new FileStream(descriptor.FileDescriptor.UploadTask.VersionPath, FileMode.Open, FileAccess.Read,
                        FileShare.None);
                // Plain equality, unlike the HasFlag checks, so this log fires only when the type
                // is exactly EmailBackup.
                if (file?.ManagedType == Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType
                        .EmailBackup)
                {
                    Logger.LogDebug(
                        "Singlepart upload for the file '{file}' is being performed using existing stream at path: {fileStreamPath}",
                        file, (fileStream as FileStream)?.Name ?? (fileStream as IdentifiedStream)?.Id ?? "Unknown");
                }

                // Progress is reported as the compressor reads the source, so it tracks
                // compression input rather than network transfer.
                await using var progressStream = new ProgressStream(fileStream)
                {
                    ProgressAsync = async (double progress) =>
                    {
                        if (ct.IsCancellationRequested || !IsRunning()) return;
                        // With a signature to follow, the file counts for 90% and the signature
                        // adds the rest: progress 0.5 is stored as 0.45. Save errors are swallowed
                        // so progress persistence cannot fail the upload.
                        uploadTask.Progress = uploadTask.SignaturePath != null ? progress * 0.9 : progress;
                        try
                        {
                            uploadTask = await UploadTaskSaveHandler(uploadTask);
                        }
                        catch
                        {
                        }

                    }
                };
                #endregion

                // Compress before uploading
                await using var compressedStream = await _streamCompressor.CompressAsync(progressStream,
                    options => options.Algorithm = CompressionAlgorithm);

                // Length and the later Seek require the compressor to return a seekable stream;
                // the size is that of the compressed data, not the original file.
                var contentLength = compressedStream.Length;
                // The hash covers the compressed bytes and reads the stream, hence the rewind on
                // the next line; only the text before the first dash is kept, matching the eTag
                // normalization below.
                var md5Hash = compressedStream.CalculateFileHashWithMd5Algorithm()?.Split("-").FirstOrDefault();
                compressedStream.Seek(0, SeekOrigin.Begin);

                // Blocks until the handler finishes, so the size is recorded before the upload
                // request starts.
                CloudFileSaveHandler?.Invoke(contentLength).ConfigureAwait(false).GetAwaiter().GetResult();

                var eTag =
                    await _streamApi.UploadFileAsync(uploadTask.OperationId, compressedStream, false, ct);

                // Null-coalescing assignment sets true only when the descriptor holds no result
                // yet; the validation below can still turn it to false.
                descriptor.FileDescriptor.IsUploadSuccessful ??= true;

                #region Validation
                // Quotes and backslashes are stripped, then only the text before the first dash is
                // kept: "\"abc-2\"" becomes "abc".
                eTag = eTag?.Replace("\"", "").Replace("\\", "");
                eTag = eTag?.Split("-").FirstOrDefault();

                // Upload verification of the file uploaded to the cloud.
                if (string.IsNullOrWhiteSpace(eTag) || !Guid.TryParse(eTag, out _))
                {
                    // An empty eTag, or one that does not parse as a Guid, cannot be compared with
                    // the local hash and counts as a failed upload.
                    Logger.LogError("Stream checksum Unidentified. eTag: {eTag}, operation: {operationId}, file: {file} ",  eTag, uploadTask.OperationId, $"{uploadTask.File?.Id ?? uploadTask.FileId}-{uploadTask.File?.Path ?? uploadTask.VersionPath}");
                    descriptor.FileDescriptor.IsUploadSuccessful = false;
                }
                else if (md5Hash != eTag)
                {
                    // Otherwise the normalized eTag must equal the local hash string exactly, case
                    // included.
                    Logger.LogError("Stream upload part checksum fail! Tag: {eTag}, localHash: {md5Hash}, operation: {operationId}, file: {file}", eTag, md5Hash, uploadTask.OperationId, $"{uploadTask.File?.Id ?? uploadTask.FileId}-{uploadTask.File?.Path ?? uploadTask.VersionPath}");
                    descriptor.FileDescriptor.IsUploadSuccessful = false;
                }

                // The signature is attempted only after the file is verified; otherwise its result
                // keeps the descriptor's initial value.
                if (descriptor.FileDescriptor.IsUploadSuccessful == true)
                {
                    var uploadFile = descriptor.SignatureDescriptor;
                    uploadFile.IsUploadSuccessful = await UploadSignatureAsync(descriptor.SignatureDescriptor, ct);
                }

                #endregion

                // A null signature result means the task had no signature path, which the checks
                // below treat as success.
                Logger.LogDebug("Overall single-part synchronization result: File:{file}, isUploadSuccessful:{isUploadSuccessful}, isSignatureUploadSuccessful:{isSignatureUploadSuccessful} ", $"{uploadTask.File?.Id ?? uploadTask.FileId}-{uploadTask.File?.Path ?? uploadTask.VersionPath}", descriptor.FileDescriptor.IsUploadSuccessful, descriptor.SignatureDescriptor.IsUploadSuccessful?.ToString() ?? "True (no signature upload needed)");

                // Runs before the failure checks, so the token source is released whether or not
                // the throws below fire; the catch block calls EndUploadAsync again on its
                // non-retry path.
                await EndUploadAsync(uploadTask, ct);

                // These throws land in the catch below, so verification failures go through the
                // exception handler and may be retried.
                if (descriptor.FileDescriptor.IsUploadSuccessful != true)
                    throw new Exception("Single-part upload failed!");
                if (descriptor.SignatureDescriptor.IsUploadSuccessful == false)
                    throw new Exception("Single-part signature upload failed!");

                if (file?.ManagedType.HasFlag(
                    Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.EmailBackup) == true)
                {
                    Logger.LogDebug(
                        "Singlepart upload for the file '{file}' is releasing the stream at path: {fileStreamPath}",
                        file, (fileStream as FileStream)?.Name ?? (fileStream as IdentifiedStream)?.Id ?? "Unknown");
                }
            }
            catch (Exception ex)
            {
                // Called before logging; an Abort directive also cancels the shared token source
                // inside this call.
                var directive = await HandleUploadExceptionAsync(ex, uploadTask);
                Logger.LogError(ex, "Single part upload failed for file: {BackupFile}", uploadTask?.File);

                // ContinueExecution: Retry upload without blocking shutdown
                if (directive?.SuggestedFlow == ActivityFlow.Retry &&
                    ++uploadTask.FileUploadRetryNumber <= 2 && // MaximumRetryCount = 2
                    !ct.IsCancellationRequested)
                {
                    // The counter is only incremented when the flow is Retry. Retry 1 waits 5 s
                    // and retry 2 waits 10 s, each plus 0–2 s jitter; a third failure makes the
                    // counter 3 and falls through to the rethrow.
                    var retryDelay = TimeSpan.FromSeconds(5 * uploadTask.FileUploadRetryNumber);
                    var jitter = TimeSpan.FromMilliseconds(Random.Shared.Next(0, 2000));
                    var retryTotalDelay = retryDelay + jitter;
                    
                    Logger.LogDebug(
                        "Retrying failed upload for single-part file in {RetryDelay}: {uploadTaskFile}", 
                        retryTotalDelay, uploadTask?.File);
                    
                    await Task.Delay(retryTotalDelay, ct);
                    // Recursion reuses the same task, so the retry counter carries over; once the
                    // retry completes, the original exception is not rethrown.
                    await StartNewAsync(uploadTask, ct);
                    return;
                }

                try
                {
                    // On the non-retry path the source stream is disposed; any disposal error is
                    // ignored so the original exception is still rethrown.
                    await fileStream.DisposeAsync();
                }
                catch
                {
                }
                
                await EndUploadAsync(uploadTask, ct);
                // A bare throw keeps the original stack trace.
                throw; // Re-throw if suggested flow is abort or no retry required
            }
        }

        /// <summary>
        /// Returns null when the task has no signature path, otherwise the upload result;
        /// StartNewAsync treats null as "no signature needed".
        /// </summary>
        protected virtual async Task<bool?> UploadSignatureAsync(IUploadDescriptor uploadDescriptor,
            CancellationToken ct = default(CancellationToken))
        {
            var task = uploadDescriptor.UploadTask;
            if (task.SignaturePath == null) return null;

            try
            {
                Logger.LogDebug("Starting signature upload for single-part file: {file}\n\tSignature file path: {uploadDescriptorVersionPath}", uploadDescriptor.UploadTask?.File, uploadDescriptor.VersionPath);

                // No FileShare is given, so the default applies while the signature is read.
                await using var fileStream = new FileStream(task.SignaturePath ?? "",
                    FileMode.Open, FileAccess.Read);
                await using var progressStream = new ProgressStream(fileStream)
                {
                    ProgressAsync = async p =>
                    {
                        if (ct.IsCancellationRequested || !IsRunning()) return;
                        // Adds a tenth of each reported value to the progress already stored,
                        // filling the share the file upload left free.
                        task.Progress += p * 0.1;
                        try
                        {
                            await UploadTaskSaveHandler(task);
                        }
                        catch
                        {
                        }
                    }
                };

                // Success only when the API returns exactly "success"; an already set result is
                // kept.
                uploadDescriptor.IsUploadSuccessful ??=
                    await _streamApi.UploadSignatureAsync(task.OperationId, progressStream, ct) == "success";
            }
            catch (Exception ex)
            {
                var directive = await HandleUploadExceptionAsync(ex, task);
                Logger.LogError(ex, "Signature upload failed for single-part file: {BackupFile}", task?.File);

                // ContinueExecution: Retry signature upload
                if (directive?.SuggestedFlow == ActivityFlow.Retry && task != null &&
                    ++task.SignatureUploadRetryNumber <= 2 && // MaximumRetryCount = 2
                    !ct.IsCancellationRequested)
                {
                    Logger.LogDebug("Retrying signature upload for single-part file: {taskFile}", task?.File);
                    // Unlike the file retry there is no delay, and SignatureUploadRetryNumber is
                    // counted separately, so the signature also gets at most two retries.
                    return await UploadSignatureAsync(uploadDescriptor, ct);
                }

                throw; // Re-throw if suggested flow is abort or no retry required
            }

            // Delete the uploaded signature file
            if (uploadDescriptor.IsUploadSuccessful == true &&
                uploadDescriptor.UploadTask?.UploadRequestEvent?.LocalVersionInfo.VersionType ==
                Domains.VersionManagement.Models.VersionType.Self &&
                uploadDescriptor.UploadFileType == UploadFileType.Signature)
            {
                // Only a successful signature upload of a Self version deletes the local file;
                // deletion errors are logged, not thrown.
                DeleteSignatureFile(uploadDescriptor.UploadTask);
            }

            return uploadDescriptor.IsUploadSuccessful;
        }

        #region Handlers
        /// <summary>
        /// Refreshes the token source, marks the task in progress and persists it; the result is
        /// true only when the task already holds an UploadId. StartNewAsync does not call it.
        /// </summary>
        protected virtual async Task<bool> InitUploadAsync(UploadTask task,
            CancellationToken ct = default(CancellationToken))
        {
            // Ensure fresh CancellationTokenSource for each upload phase
            // This provides automatic recovery from any cancellation state
            EnsureFreshCancellationTokenSource("Init", task);
            
            task.Status = FileTransferStatus.InProgress;
            await UploadTaskSaveHandler(task);

            return task.UploadId != null;
        }
        
        /// <summary>
        /// Ensures the CancellationTokenSource is in a valid, non-cancelled state.
        /// Creates a new CancellationTokenSource if the current one is null, cancelled, or disposed.
        /// This provides automatic self-healing for any upload phase that needs cancellation token access.
        /// </summary>
        /// <param name="phaseName">Name of the current phase for logging</param>
        /// <param name="task">Optional task context for better logging</param>
        /// <returns>A valid cancellation token ready for use</returns>
        protected CancellationToken EnsureFreshCancellationTokenSource(string phaseName, UploadTask? task = null)
        {
            // A non-null reason means the source cannot hand out a usable token, so a new one
            // replaces it.
            var staleReason = GetCancellationTokenSourceStaleReason();
            if (staleReason != null)
            {
                Logger?.LogInformation("Refreshing cancellation token source before phase '{phase}' (previous source was {state}). File: {file}", 
                    phaseName, staleReason, task?.File);
                // The old source is disposed before replacement; for a null source the conditional
                // call does nothing.
                CancellationTokenSource?.Dispose();
                CancellationTokenSource = new CancellationTokenSource();
            }
            
            return CancellationTokenSource.Token;
        }

        private string? GetCancellationTokenSourceStaleReason()
        {
            // A local copy keeps the checks on one instance even if the field is reassigned
            // meanwhile.
            var tokenSource = CancellationTokenSource;
            if (tokenSource == null)
            {
                return "null";
            }

            try
            {
                if (tokenSource.IsCancellationRequested)
                {
                    return "cancelled";
                }

                // Reading Token on a disposed CancellationTokenSource throws
                // ObjectDisposedException, which is how disposal is detected.
                _ = tokenSource.Token;
                return null;
            }
            catch (ObjectDisposedException)
            {
                return "disposed";
            }
        }

        protected virtual Task<bool> EndUploadAsync(UploadTask task,
            CancellationToken ct = default(CancellationToken))
        {
            // Cleanup
            CancellationTokenSource?.Dispose();
            // The null-forgiving null lets the next EnsureFreshCancellationTokenSource report
            // "null" and build a new source.
            CancellationTokenSource = null!;
            
            return Task.FromResult(true);
        }

        /// <summary>
        /// Converts the exception to an activity exception and asks the configured handler for a directive.
        /// </summary>
        protected virtual async Task<ActivityDirective?> HandleUploadExceptionAsync(Exception exception,
            UploadTask uploadTask)
        {
            // Non-activity exceptions are wrapped with error code 0, named after
            // SinglePartUploader, keeping the original as the inner exception.
            var e = exception as ActivityException ??
                    _streamApi.Context.MessageFactory.CreateActivityException(this,
                        Base.Audit.ActivityOrigin.LocalService,
                        Base.Audit.ActivityDomain.Synchronization,
                        Base.Audit.ActivityCharacteristics.Execute,
                        Base.Audit.ActivityExceptionType.Application,
                        errorCode: 0,
                        name: nameof(SinglePartUploader),
                        exceptionMessage: exception.Message,
                        innerException: exception);

            // The upload task is attached as the subject so the handler can tell which upload
            // failed.
            var directive = await UploadExceptionHandlerAsync(e.AttachSubject(uploadTask));
            try
            {
                // The finally block runs after the directive is picked as the return value, so
                // cancellation happens before the caller sees it.
                return directive;
            }
            finally
            {
                // If abort suggested, ensure we stop trying
                if (directive.SuggestedFlow == ActivityFlow.Abort)
                {
                    // Cancels only the shared token source; the ct passed by the caller is
                    // unaffected.
                    Logger?.LogInformation("Cancelling upload token source due to ActivityFlow.Cancel directive. File: {file}", uploadTask?.File);
                    this.CancellationTokenSource?.Cancel();
                }
            }
        }
        #endregion

        #region Helper Methods

        private void DeleteSignatureFile(UploadTask task)
        {
            // Tasks without a signature path have nothing to delete.
            if (task.SignaturePath != null)
            {
                try
                {
                    // The existence check keeps the debug log to files that actually exist.
                    if (System.IO.File.Exists(task.SignaturePath))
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

        #endregion
    }
}
