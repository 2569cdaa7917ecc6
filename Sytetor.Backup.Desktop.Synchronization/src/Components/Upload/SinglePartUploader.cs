/*
 * Uploads one file version as a single compressed stream, checks it against the checksum the
 * server sends back, and then uploads the optional signature file. StartNewAsync builds the file
 * and signature descriptors and marks the task in progress. It then runs the file upload and, only
 * if that succeeds, the signature upload, each through the cloud activity executor. Progress from
 * both parts is saved through UploadTaskSaveHandler, with the file part scaled to 90% when a
 * signature exists. Failures go through HandleUploadExceptionAsync, which cancels the shared
 * CancellationTokenSource when the directive suggests aborting.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Components.Upload;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Synchronization.Tools.Streams;
using Sytetor.Backup.Desktop.Interoperability.Utility.Streams;

namespace Sytetor.Backup.Desktop.Synchronization.Components.Upload
{
    public class SinglePartUploader : ComponentBase, IFileUploader
    {
        private readonly IStreamApiClient _streamApi;
        private readonly ISynchronizationConfiguration _config;
        private readonly ISynchronizationHelper _synchronizationHelper;
        protected readonly IStreamCompressor _streamCompressor;

        /// <summary>
        /// Shared cancellation source: HandleUploadExceptionAsync cancels it on an Abort directive,
        /// and EndUploadAsync and InitUploadAsync replace it with a fresh one.
        /// </summary>
        protected CancellationTokenSource CancellationTokenSource = new CancellationTokenSource();

        public SinglePartUploader(IStreamApiClient streamApi, ISynchronizationHelper synchronizationHelper, IStreamCompressor streamCompressor, ISynchronizationConfiguration config)
        {
            _streamApi = streamApi;
            _synchronizationHelper = synchronizationHelper;
            _streamCompressor = streamCompressor;
            _config = config;
        }

        public Func<Exception, Task<ActivityDirective>> UploadExceptionHandlerAsync { get; set; }
        /// <summary>
        /// Must be set before StartNewAsync runs, since it is awaited there without a null check;
        /// its returned task replaces the caller's instance.
        /// </summary>
        public Func<UploadTask, Task<UploadTask>> UploadTaskSaveHandler { get; set; }
        /// <summary>
        /// Optional; receives the compressed byte count once the upload's checksum has matched.
        /// </summary>
        public Func<long, Task<bool>> CloudFileSaveHandler { get; set; }
        public ILogger Logger { get; set; }
        public CompressionAlgorithm CompressionAlgorithm { get; set; }

        public virtual async Task StartNewAsync(UploadTask uploadTask, CancellationToken ct = default)
        {
            // The upload counts as a recovery when the task already carries a non-blank UploadId.
            // The signature descriptor gets no save handler.
            SynchronizationDescriptor sync = new SynchronizationDescriptor(isRecoveryUpload: !string.IsNullOrWhiteSpace(uploadTask.UploadId))
            {
                Name = "Single-part",
                FileDescriptor = _synchronizationHelper.Context.ObjectFactory.CreateUploadDescriptor(UploadFileType.File, uploadTask, _streamApi, UploadTaskSaveHandler),
                SignatureDescriptor = _synchronizationHelper.Context.ObjectFactory.CreateUploadDescriptor(UploadFileType.Signature, uploadTask, _streamApi, null)
            };

            string activityName = $"Single-part upload: {uploadTask.File?.Path}";

            // Leaves before any status change, so nothing is saved, EndUploadAsync is skipped and
            // no exception is thrown.
            if (ct.IsCancellationRequested || !IsRunning())
                return;

            uploadTask.Status = FileTransferStatus.InProgress;
            // Reassigned so the closures below work on the instance the save handler returned.
            uploadTask = await UploadTaskSaveHandler(uploadTask);

            sync.FileDescriptor.IsUploadSuccessful = await _synchronizationHelper.CloudActivityExecutor.TryActivityAsync(async cancellationToken =>
            {
                string md5Hash = string.Empty;

                // FileShare.ReadWrite lets the version file be opened even while another handle
                // may write to it.
                await using var fileStream = new FileStream(uploadTask.VersionPath, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite);
                await using var progressStream = new ProgressStream(fileStream)
                {
                    ProgressAsync = async x =>
                    {
                        if (ct.IsCancellationRequested || !IsRunning())
                            return;

                        // With a signature, file progress fills only 90%, leaving 10% for the
                        // signature part. For example, x = 1.0 is stored as 0.9.
                        uploadTask.Progress = uploadTask.SignaturePath==null ? x : x * 0.9;
                        try
                        {
                            // Save failures during progress are swallowed so that a progress write
                            // cannot fail the upload.
                            uploadTask = await UploadTaskSaveHandler(uploadTask);
                        }
                        catch { /*ignore*/ }
                    }
                };
                Stream? compressedStream = null;
                try
                {
                    // ProgressStream wraps the source file, not the compressed result, so progress
                    // follows the compressor reading the file rather than the network transfer.
                    compressedStream = await _streamCompressor.CompressAsync(progressStream,options=>options.Algorithm=CompressionAlgorithm);

                    long compressedSize = compressedStream.Length;

                    // The hash covers the compressed bytes, which are exactly what is sent, so it
                    // can be compared with the server's eTag.
                    md5Hash = compressedStream.CalculateFileHashWithMd5Algorithm();

                    // Hashing moves the stream position. Without rewinding, the upload would start
                    // at the end and send nothing.
                    compressedStream.Seek(0, SeekOrigin.Begin);

                    string eTag = await _streamApi.UploadFileAsync(uploadTask.OperationId, compressedStream,
                        false, cancellationToken);

                    // The eTag is stripped of quotes and backslashes. Only its part before the
                    // first dash is tested as a GUID, so just a dash-free form such as 32 hex
                    // digits (an MD5 hex string) passes. The whole cleaned eTag must then equal
                    // the local hash.
                    eTag = eTag?.Replace("\"", "")?.Replace("\\", "");
                    string guidText = eTag?.Split("-")?.FirstOrDefault();
                    if (string.IsNullOrWhiteSpace(eTag) || !Guid.TryParse(guidText, out Guid _))
                    {
                        Logger.LogError( "Stream checksum Unidentified. eTag: {eTag}, operation: {operationId}, file: {file}", eTag,
                            uploadTask.OperationId, $"{uploadTask.File?.Id ?? uploadTask.FileId}-{uploadTask.File?.Path ?? uploadTask.VersionPath}");
                        return false;
                    }

                    if (md5Hash != eTag)
                    {
                        Logger.LogError("Stream upload checksum fail! eTag: {eTag}, localHash:{md5Hash} operation: {operationId}, file: {file}", eTag, md5Hash,
                            uploadTask.OperationId, $"{uploadTask.File?.Id ?? uploadTask.FileId}-{uploadTask.File?.Path ?? uploadTask.VersionPath}");
                        return false;
                    }

                    // Runs only after the checksum matched, and is waited on before the activity
                    // reports success.
                    if (CloudFileSaveHandler is not null)
                        CloudFileSaveHandler.Invoke(compressedSize).ConfigureAwait(false).GetAwaiter().GetResult();

                    return true;
                }
                finally
                {
                    // Runs on every path, including the false returns and exceptions, so the
                    // compressed stream is always released.
                    if (compressedStream is not null)
                        await compressedStream.DisposeAsync();
                }
            }, activityName, null, null, exception => HandleUploadExceptionAsync(exception, uploadTask), Task.FromResult, null, default, 2,
                (uint)TimeSpan.FromMinutes(5).TotalMilliseconds, ct: ct);

            // The signature is only tried after a confirmed file upload. Otherwise its descriptor
            // keeps whatever result it was created with.
            if (sync.FileDescriptor.IsUploadSuccessful == true)
            {
                sync.SignatureDescriptor.IsUploadSuccessful = await UploadSignatureAsync(sync.SignatureDescriptor,
                    ct);
            }

            // A null signature result means there was no signature path, and it is logged as
            // success.
            Logger.LogDebug($"Overall single-part synchronization result: File: {uploadTask.File?.Id ?? uploadTask.FileId}-{uploadTask.File?.Path ?? uploadTask.VersionPath}, isUploadSuccessful: {sync.FileDescriptor.IsUploadSuccessful}, isSignatureUploadSuccessful: {sync.SignatureDescriptor.IsUploadSuccessful?.ToString() ?? "True (no signature upload needed)"}");

            // Runs before the failure checks so the cancellation source is replaced even when the
            // method throws.
            await EndUploadAsync(uploadTask, ct);

            if (sync.FileDescriptor.IsUploadSuccessful != true)
                throw new Exception("Single-part upload failed!");

            // Only an explicit false fails; null (no signature) counts as success.
            if (sync.SignatureDescriptor.IsUploadSuccessful == false)
                throw new Exception("Single-part signature upload failed!");
        }

        /// <summary>
        /// Replaces the cancellation source only if it is null or already cancelled, then saves the
        /// task as in progress. Returns whether the passed task, not the handler's result, has an
        /// UploadId.
        /// </summary>
        protected virtual async Task<bool> InitUploadAsync(UploadTask task, CancellationToken ct = default)
        {
            if (CancellationTokenSource?.IsCancellationRequested ?? true)
            {
                CancellationTokenSource?.Dispose();
                CancellationTokenSource = new CancellationTokenSource();
            }

            task.Status = FileTransferStatus.InProgress;

            await UploadTaskSaveHandler(task);

            return task.UploadId is not null;
        }

        /// <summary>
        /// Always returns true; its effect is discarding the old cancellation source for a fresh
        /// one.
        /// </summary>
        protected virtual Task<bool> EndUploadAsync(UploadTask task, CancellationToken ct = default)
        {
            CancellationTokenSource?.Dispose();
            CancellationTokenSource = new CancellationTokenSource();

            return Task.FromResult(true);
        }
       
        protected virtual async Task<bool?> UploadSignatureAsync(IUploadDescriptor uploadDescriptor,
            CancellationToken ct = default)
        {
            UploadTask task = uploadDescriptor.UploadTask;

            // Null tells the caller there was no signature to upload, which it treats as success.
            if (task.SignaturePath == null)
                return null;

            string activityName = $"Single-part signature upload: {task.SignaturePath}, File: {task.File}";

            // With ??=, the executor runs only when the descriptor has no result yet; an existing
            // true or false is returned unchanged.
            uploadDescriptor.IsUploadSuccessful ??= await _synchronizationHelper.CloudActivityExecutor.TryActivityAsync(
                async cancellationToken =>
                {
                    Logger.LogDebug("Starting signature upload for single-part file: {file}\n\tSignature file path: {uploadDescriptorVersionPath}", uploadDescriptor.UploadTask?.File,uploadDescriptor.VersionPath);

                    await using var fileStream = new FileStream(task.SignaturePath ?? "", FileMode.Open, FileAccess.Read);
                    await using var progressStream = new ProgressStream(fileStream)
                    {
                        ProgressAsync = async x =>
                        {
                            if (ct.IsCancellationRequested || !IsRunning())
                                return;

                            // Each callback adds a tenth of its reported value on top of the
                            // stored progress, which the file part left at up to 0.9.
                            task.Progress += x * 0.1;
                            try
                            {
                                await UploadTaskSaveHandler(task);
                            }
                            catch { /*ignore*/ }
                        }
                    };

                    // Only the exact response "success" counts as uploaded; any other string gives
                    // false.
                    return await _streamApi.UploadSignatureAsync(task.OperationId, progressStream,
                        cancellationToken) == "success"
                            ? true
                            : false;
                }, activityName, null, null, exception => HandleUploadExceptionAsync(exception, task), Task.FromResult, null, default, 2,
                (uint)TimeSpan.FromMinutes(5).TotalMilliseconds, ct: ct);

            return uploadDescriptor.IsUploadSuccessful;
        }

        protected async Task<ActivityDirective> HandleUploadExceptionAsync(Exception exception, UploadTask uploadTask)
        {
            // Any other exception is wrapped as an Abort-type, local-service synchronization
            // exception, so the handler always receives an ActivityException tied to the task.
            ActivityException activityException = (exception as ActivityException) ?? _streamApi.Context.MessageFactory.CreateActivityException(this,
                ActivityOrigin.LocalService, ActivityDomain.Synchronization, ActivityCharacteristics.Create,
                ActivityExceptionType.Abort, 0, "", "", exception);

            // UploadExceptionHandlerAsync must be set; when it is null there is no task to await
            // and the await throws.
            ActivityDirective activityDirective =
                await (UploadExceptionHandlerAsync?.Invoke(activityException.AttachSubject(uploadTask)));

            try
            {
                return activityDirective;
            }
            finally
            {
                // Runs as the directive is handed back, so a suggested Abort cancels the shared
                // source on the way out.
                if (activityDirective.SuggestedFlow == ActivityFlow.Abort)
                    CancellationTokenSource.Cancel();
            }
        }
    }
}
