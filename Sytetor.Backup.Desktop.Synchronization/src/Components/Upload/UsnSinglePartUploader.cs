/*
 * Uploads one file version in a single request and checks the tag the server returns against a
 * locally computed hash. StartNewAsync closes the event's version stream, waits, reopens the
 * version file by path and runs the upload inside the cloud activity executor, saving progress
 * through UploadTaskSaveHandler as it goes. Errors pass through HandleUploadExceptionAsync, which
 * defers to UploadExceptionHandlerAsync and can cancel the instance's token source. EndUploadAsync
 * then finalizes the operation as successful, sending the signature stream, or as unsuccessful,
 * and a failed result is raised as an exception only after finalizing.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Components.Upload;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Synchronization.Tools.Streams;
using Sytetor.Backup.Desktop.Interoperability.Utility.Streams;

namespace Sytetor.Backup.Desktop.Synchronization.Components.Upload
{
    public class UsnSinglePartUploader : ComponentBase, IFileUploader
    {
        private readonly IUsnStreamApiClient _streamApi;
        private readonly ISynchronizationConfiguration _config;
        private readonly ISynchronizationHelper _synchronizationHelper;
        protected readonly IStreamCompressor _streamCompressor;
        /// <summary>
        /// Replaced rather than reset: InitUploadAsync swaps it when it is null or cancelled,
        /// EndUploadAsync swaps it on every path, and HandleUploadExceptionAsync cancels it on an
        /// Abort directive.
        /// </summary>
        protected CancellationTokenSource CancellationTokenSource = new();

        public UsnSinglePartUploader(
            IUsnStreamApiClient streamApi,
            ISynchronizationHelper synchronizationHelper,
            IStreamCompressor streamCompressor,
            ISynchronizationConfiguration config)
        {

            _streamApi = streamApi;
            _synchronizationHelper = synchronizationHelper;
            _streamCompressor = streamCompressor;
            _config = config;
        }
        /// <summary>
        /// UploadExceptionHandlerAsync, UploadTaskSaveHandler and Logger are used without null
        /// checks, so they must be set before StartNewAsync; only CloudFileSaveHandler is optional.
        /// </summary>
        public Func<Exception, Task<ActivityDirective>> UploadExceptionHandlerAsync { get; set; }
        public Func<UploadTask, Task<UploadTask>> UploadTaskSaveHandler { get; set; }
        public Func<long, Task<bool>> CloudFileSaveHandler { get; set; }
        public ILogger Logger { get; set; }
        public CompressionAlgorithm CompressionAlgorithm { get; set; }

        public virtual async Task StartNewAsync(UploadTask uploadTask, CancellationToken ct = default)
        {
            // The version is read again from VersionPath below, so the event's stream is closed
            // first; the later open also uses FileShare.ReadWrite.
            uploadTask.UploadRequestEvent.LocalVersionInfo.VersionStream.Close();

            await Task.Delay(15000); //Wait until the file is available for read.

            // The descriptor flag is true only when the task already carries a non-blank UploadId.
            var sync = new SynchronizationDescriptor(!string.IsNullOrWhiteSpace(uploadTask.UploadId))
            {
                Name = "Usn Single-part",
                FileDescriptor = _synchronizationHelper.Context
                    .ObjectFactory.CreateUploadDescriptor(UploadFileType.File, uploadTask, _streamApi, UploadTaskSaveHandler)
            };
            string activityName = "Usn Single-part upload: " + ((FileSystemEntryReference)uploadTask.File)?.Path;
            // Cancellation or a stopped component is checked only after the delay, and the method
            // then returns without setting status, saving or finalizing.
            if (ct.IsCancellationRequested || !IsRunning())
                return;
           
            uploadTask.Status = FileTransferStatus.InProgress;
            // The task returned by the save handler replaces the local reference, so later
            // progress saves and finalization use that instance.
            uploadTask = await UploadTaskSaveHandler(uploadTask);

            var fileDescriptor = sync.FileDescriptor;
            var isSuccessful =
                await _synchronizationHelper.CloudActivityExecutor.TryActivityAsync(async cancellationToken =>
                   {
                       await using var fs = new FileStream(uploadTask.VersionPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                       await using var stream = new ProgressStream(fs)
                       {
                           ProgressAsync =
                               async x =>
                               {
                                   if (!(ct.IsCancellationRequested || !IsRunning()))
                                   {
                                       // With a signature file present, reported progress is
                                       // scaled to 90 percent, so x = 0.5 is stored as 0.45;
                                       // without one, x is stored as is.
                                       uploadTask.Progress =
                                           uploadTask.SignaturePath == null ?
                                           x :
                                           x * 0.9;
                                       // A failing progress save is swallowed, so progress
                                       // reporting cannot end the upload attempt.
                                       try
                                       {
                                           uploadTask = await UploadTaskSaveHandler(uploadTask);
                                       }
                                       catch (Exception)
                                       {

                                       }
                                   }
                               }
                       };
                       // The length is captured for CloudFileSaveHandler, and Seek rewinds after
                       // hashing so the upload sends the file from its first byte.
                       long streamLength = stream.Length;
                       string localHash = stream.CalculateFileHashWithMd5Algorithm();
                       stream.Seek(0, SeekOrigin.Begin);
                       string result = await _streamApi.UploadAsync(uploadTask.OperationId, stream, false, cancellationToken);
                       // Quotes and backslashes are stripped from the returned tag, so a quoted
                       // "\"abc\"" becomes abc before it is parsed and compared.
                       result = result?.Replace("\"", "").Replace("\\", "");
                       bool isUploadSuccessful;
                       // A blank tag, or one that does not parse as a Guid, counts as failure.
                       // Otherwise the tag must equal localHash exactly, since string inequality
                       // here is ordinal and case-sensitive.
                       if (string.IsNullOrWhiteSpace(result) || !Guid.TryParse(result, out var guid))
                       {
                           string message = $"Stream checksum Unidentified. eTag: {result}, operation: {uploadTask.OperationId}, file: {uploadTask.File?.Id ?? uploadTask.FileId}-{((FileSystemEntryReference)uploadTask.File)?.Path ?? uploadTask.VersionPath}";
                           Logger.LogError(message);
                           isUploadSuccessful = false;
                       }
                       else if (localHash != result)
                       {
                           string message = $"Stream upload part checksum fail! Tag: {result}, localHash: {localHash}, operation: {uploadTask.OperationId}, file: {uploadTask.File?.Id ?? uploadTask.FileId}-{((FileSystemEntryReference)uploadTask.File)?.Path ?? uploadTask.VersionPath}";
                           Logger.LogError(message);
                           isUploadSuccessful = false;
                       }
                       else
                       {
                           // Only a matching checksum reports the stored length; the returned Task
                           // is awaited so a failed save is observed.
                           if (CloudFileSaveHandler != null)
                               await CloudFileSaveHandler(streamLength);
                           isUploadSuccessful = true;
                       }

                       // This bool passes back unchanged through the Task.FromResult validation
                       // handler. Exceptions go to HandleUploadExceptionAsync, and the executor is
                       // given a five-minute timeout and a retryCount of 2.
                       return isUploadSuccessful;
                   },
                    activityName,
                    ct: ct,
                    exceptionHandler: exception => HandleUploadExceptionAsync(exception, uploadTask),
                    resultValidationHandler: Task.FromResult,
                    executionTimeout: TimeSpan.FromMinutes(5), retryCount: 2);
            fileDescriptor.IsUploadSuccessful = isSuccessful;
            Logger.LogDebug("Overall Usn single-part synchronization result: File: {fileId}-{filePath}, isUploadSuccessful: {isUploadSuccessful}",
                uploadTask.File?.Id??uploadTask.FileId,
                ((FileSystemEntryReference)uploadTask.File)?.Path ?? uploadTask.VersionPath,
                sync.FileDescriptor.IsUploadSuccessful);
            // Finalization runs before the failure is thrown, so the operation is marked
            // unsuccessful before the exception propagates; a null result counts as failure.
            await EndUploadAsync(uploadTask, sync.FileDescriptor.IsUploadSuccessful.GetValueOrDefault(false), ct);
            if (!sync.FileDescriptor.IsUploadSuccessful.GetValueOrDefault())
                throw new Exception("Single-part upload failed!");

            DeleteFile(uploadTask);
        }

        private void DeleteFile(UploadTask task)
        {
        }

        protected virtual async Task<bool> InitUploadAsync(UploadTask task, CancellationToken ct = default)
        {
            // A null source also takes this branch through ?? true, and the ?. operator skips
            // Dispose in that case.
            if (CancellationTokenSource?.IsCancellationRequested ?? true)
            {
                CancellationTokenSource?.Dispose();
                CancellationTokenSource = new CancellationTokenSource();
            }
            task.Status = FileTransferStatus.InProgress;
            // Unlike StartNewAsync, this discards the task returned by the save handler. The
            // return value then reports only whether the task carries an UploadId.
            await UploadTaskSaveHandler(task);
            await _streamApi.UploadPrepareAsync(task.OperationId, ct);
            return task.UploadId != null;
        }
        protected virtual async Task<bool> EndUploadAsync(UploadTask task, bool isSuccessful,
            CancellationToken ct = default)
        {
            try
            {
                // On success, the event's signature stream is sent as metadata and disposed by
                // await using after finalizing; on failure, the stream is null and await using
                // does nothing.
                await using Stream metaDataStream =
                    isSuccessful ?
                        task.UploadRequestEvent.LocalVersionInfo.SignatureStream :
                        null;
                return isSuccessful ?
                    await _streamApi.UploadFinalizeAsSuccessfulAsync(task.OperationId, metaDataStream, false, ct: ct) :
                    await _streamApi.UploadFinalizeAsUnsuccessfulAsync(task.OperationId, ct);
            }
            finally
            {
                // This disposes the source on every path, even when finalize throws, and replaces it
                // so a later upload on this instance can still be halted.
                CancellationTokenSource?.Dispose();
                CancellationTokenSource = new CancellationTokenSource();
            }
        }




        protected async Task<ActivityDirective> HandleUploadExceptionAsync(Exception exception,
            UploadTask uploadTask)
        {
            // An error that is not an ActivityException is wrapped as a local-service network
            // error, so UploadExceptionHandlerAsync always receives an ActivityException with the
            // task attached.
            var activityException = exception as ActivityException ?? 
                _streamApi.Context.
                    MessageFactory.CreateActivityException(this, ActivityOrigin.LocalService, ActivityDomain.Core,
                            ActivityCharacteristics.Execute, ActivityExceptionType.NetworkError, 0, "", "", exception);
            activityException.AttachSubject(uploadTask);
            var result= await UploadExceptionHandlerAsync(activityException);
            // An Abort directive cancels this instance's token source, and the directive is still
            // returned to the executor.
            if (result.SuggestedFlow == ActivityFlow.Abort)
                CancellationTokenSource.Cancel();

            return result;
        }
    }
}
