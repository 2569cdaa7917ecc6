/*
 * Uploads a backup file version and its signature to the stream API. Compressed content is split
 * into parts, and each part's server eTag is checked against a local MD5 hash before the parts are
 * finalized. StartNewAsync drives the sequence in this order: initialize, upload the file, then
 * either finalize the multi-part session or cancel it when the content fit in one part, then
 * upload the signature, then call EndUploadAsync. UploadFileAsync pairs a producer with a
 * consumer: the compressor writes into a FileSplitterStream, whose part callback queues part files
 * onto a single-worker ActionBlock that uploads each part through the retrying
 * CloudActivityExecutor. The _isSinglePart field and the uploadFailed flag carry state between
 * these stages, and cancelling the base class's CancellationTokenSource stops every stage that
 * watches the linked tokens.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Context.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Stream;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Synchronization.Tools.Streams;
using Sytetor.Backup.Desktop.Interoperability.Utility.Streams;

namespace Sytetor.Backup.Desktop.Synchronization.Components.Upload;

/// <summary>
/// Adds multi-part file and signature paths on top of SinglePartUploaderSimple, whose
/// InitUploadAsync, UploadSignatureAsync, EndUploadAsync, handlers and CancellationTokenSource it
/// calls.
/// </summary>
public class MultiPartUploader : SinglePartUploaderSimple
{
    /// <summary>
    /// Source of PartLength, the size threshold in UploadSignatureAsync; the base class receives
    /// the separate config argument instead.
    /// </summary>
    private readonly ISynchronizationConfiguration _synchronizationConfiguration;
    private readonly IStreamApiClient _streamApi;
    protected readonly ISynchronizationHelper SynchronizationHelper;

    /// <summary>
    /// Set by UploadPartAsync when a file's first part is also its last. StartNewAsync reads it
    /// after the file phase and resets it before the signature phase, so concurrent StartNewAsync
    /// calls on one instance would share it.
    /// </summary>
    private bool _isSinglePart;

    public MultiPartUploader(ISynchronizationConfiguration synchronizationConfiguration,
        IStreamApiClient streamApi,
        ISynchronizationHelper synchronizationHelper,
        IStreamCompressor streamCompressor,
        ISynchronizationConfiguration config) : base(streamApi, synchronizationHelper, streamCompressor, config)
    {
        _synchronizationConfiguration = synchronizationConfiguration;
        _streamApi = streamApi;
        SynchronizationHelper = synchronizationHelper;
        Name = "Multi-part";
    }

    public override async Task StartNewAsync(UploadTask uploadTask, CancellationToken ct = default)
    {
        CancellationTokenSource? cts = null;
        try
        {
            // The object initializer runs in order: InitUploadAsync completes before either
            // descriptor is created, so both descriptors see any UploadId that initialization
            // assigned. The constructor argument records whether an UploadId existed before
            // initialization.
            SynchronizationDescriptor sync = new(!string.IsNullOrWhiteSpace(uploadTask.UploadId))
            {
                Name = Name, IsInitializationSuccessful = await InitUploadAsync(uploadTask, ct),
                FileDescriptor = CreateUploadDescriptor(UploadFileType.File, uploadTask),
                SignatureDescriptor = CreateUploadDescriptor(UploadFileType.Signature, uploadTask),
            };

            // The linked token fires when either the caller cancels or the uploader's own source
            // is cancelled, which a failed or stopped part upload does.
            cts = CancellationTokenSource.CreateLinkedTokenSource(CancellationTokenSource.Token, ct);
            var token = cts.Token;
            {
                var uploadDescriptor = sync.FileDescriptor;

                // Null means the file upload was not attempted, either because the run was
                // cancelled or because initialization did not return true.
                sync.IsFileUploadSuccessful = token.IsCancellationRequested
                    ? null
                    : sync.IsInitializationSuccessful is true
                        ? await UploadFileAsync(sync.FileDescriptor, token)
                        : null;
                // Single-part uploads add nothing to Parts, so UploadFileAsync leaves TotalPart at
                // 0; here it is set to 1 instead.
                sync.IsFileSinglePart = _isSinglePart;
                if (sync.IsFileSinglePart) uploadTask.TotalPart = 1;
                // Only a successful upload that went out as several parts is finalized, because
                // the part eTags in Parts are what FinalizeUpload sends.
                if (token.IsCancellationRequested || sync.IsFileUploadSuccessful is not true || sync.IsFileSinglePart)
                {
                    sync.IsFileFinalizationSuccessful = null;
                }
                else
                {
                    sync.IsFileFinalizationSuccessful = await FinalizeUpload(uploadDescriptor, token);
                }

                // When the content went out as one plain upload, the multi-part session opened in
                // InitUploadAsync is left unused, so it is cancelled instead of finalized.
                if (token.IsCancellationRequested || sync.IsFileUploadSuccessful is not true || !sync.IsFileSinglePart)
                {
                    sync.IsFileMultipartCancellationSuccessful = null;
                }
                else
                {
                    sync.IsFileMultipartCancellationSuccessful = await sync.FileDescriptor.CancelMultipartUploadAsync(sync.FileDescriptor.OperationId, sync.FileDescriptor.UploadId, token);
                }

                _isSinglePart = false;

                // A null upload result means nothing was uploaded, because init failed or the run
                // was cancelled. It is recorded as a failure so the signature is not uploaded.
                sync.IsFileUploadSuccessful ??= false;
                // A skipped finalization counts as success. For example, a single-part file has a
                // null finalization, which becomes true here, so its signature is not held back by
                // the cancellation result.
                sync.IsFileFinalizationSuccessful ??= true;
                
                // The signature is attempted only after a successful file upload whose session was
                // finalized, or whose session was cancelled after a single-part upload.
                if (token.IsCancellationRequested
                    || sync.IsFileUploadSuccessful is not true
                    || (sync.IsFileFinalizationSuccessful is not true && sync.IsFileMultipartCancellationSuccessful is not true))
                {
                    sync.IsSignatureUploadSuccessful = null;
                }
                else
                {
                    sync.IsSignatureUploadSuccessful = await UploadSignatureAsync(sync.SignatureDescriptor, token);
                }

                sync.IsSignatureSinglePart = _isSinglePart;
                // Signature finalization also needs a signature UploadId, which
                // UploadSignatureAsync assigns only on its multi-part path. A null signature
                // result, meaning there was no signature path, skips finalization too.
                if (token.IsCancellationRequested || sync.IsSignatureUploadSuccessful is not true
                                                  || sync.IsSignatureSinglePart
                                                  || string.IsNullOrWhiteSpace(sync.SignatureDescriptor.UploadId))
                {
                    sync.IsSignatureFinalizationSuccessful = null;
                }
                else
                {
                    sync.IsSignatureFinalizationSuccessful = await FinalizeUpload(sync.SignatureDescriptor, token);
                }

                if (token.IsCancellationRequested || sync.IsSignatureUploadSuccessful is not true || !sync.IsSignatureSinglePart
                                                  || string.IsNullOrWhiteSpace(sync.SignatureDescriptor.UploadId))
                {
                    sync.IsSignatureMultipartCancellationSuccessful = null;
                }
                else
                {
                    sync.IsSignatureMultipartCancellationSuccessful = await sync.SignatureDescriptor.CancelMultipartUploadAsync(sync.SignatureDescriptor.OperationId, sync.SignatureDescriptor.UploadId, token);
                }

                Logger.LogDebug("Overall multi-part synchronization result: {sync}", sync);
            }

            // Cancellation is checked after all phases, so a cancelled run throws before
            // EndUploadAsync. EndUploadAsync receives the caller's token, not the linked one.
            if (token.IsCancellationRequested)
                throw new OperationCanceledException(token);
            await EndUploadAsync(uploadTask, ct);
            sync.ThrowIfFailed();
        }
        finally
        {
            cts?.Dispose();
            // The base source is disposed and cleared after every run, whether it succeeded or
            // failed.
            CancellationTokenSource?.Dispose();
            CancellationTokenSource = null;
        }
    }
    protected override async Task<bool> InitUploadAsync(UploadTask task, CancellationToken ct = default)
    {
        // A multi-part session is opened only when no UploadId exists yet and the content is an
        // Original version or versioning is disabled. The surrounding quote characters are
        // stripped from the returned id.
        if (string.IsNullOrWhiteSpace(task.UploadId) && (task.UploadRequestEvent?.LocalVersionInfo?.ContentType is VersionContentType.Original ||
                                                         task.File.FileVersioningType == FileVersioningType.Disabled))
        {
            var id = await _streamApi.InitMultiPartUploadAsync(task.OperationId, ct);
            task.UploadId = id.Trim('"');
        }
        return await base.InitUploadAsync(task, ct);
    }

    /// <summary>
    /// Only the File descriptor receives UploadTaskSaveHandler; the signature descriptor gets null.
    /// </summary>
    protected virtual IUploadDescriptor CreateUploadDescriptor(UploadFileType uploadFileType, UploadTask uploadTask)
        => SynchronizationHelper.Context.ObjectFactory.CreateUploadDescriptor(uploadFileType, uploadTask, _streamApi,
            uploadFileType == UploadFileType.File ? UploadTaskSaveHandler : null);

    protected virtual async Task<bool?> UploadFileAsync(IUploadDescriptor uploadDescriptor, CancellationToken ct = default)
    {
        ActionBlock<UploadPartInfo>? uploadQueue = null;
        CancellationTokenSource? cts = null;
        // Shared by the queue worker and PartHandlerAsync: the worker sets it when a part fails,
        // and the producer throws on its next part so that compression stops.
        var uploadFailed = false;
        UploadPartInfo? currentPartInfo = null;
        try
        {
            //Force the user to accept the transaction BEFORE acquiring the file stream!
            await WaitForProceedSignalAsync(@$"Next upload: {uploadDescriptor.OriginalFilePath}", ct);

            // IsStopped is checked as well as the token, so a stop requested while waiting for the
            // proceed signal aborts before the version stream is opened.
            if (ct.IsCancellationRequested || IsStopped()) throw new OperationCanceledException();

            // Resume case: if every part of the file is already recorded, there is nothing to
            // upload. Returning true lets the recorded parts go on to finalization.
            if (uploadDescriptor.UploadFileType == UploadFileType.File &&
                uploadDescriptor.UploadTask.PartInfos?.Count == uploadDescriptor.UploadTask.TotalPart)
                return true;

            // Linking to the base source lets a part failure, which cancels that source, also stop
            // the splitter, the queue and SendAsync.
            cts = CancellationTokenSource.CreateLinkedTokenSource(ct, CancellationTokenSource.Token);
            var linkedToken = cts.Token;
            // MaxDegreeOfParallelism 1 uploads parts one at a time in queue order. BoundedCapacity
            // makes SendAsync in PartHandlerAsync wait while the queue is full, which limits how
            // many part files wait in the temp folder.
            uploadQueue = new ActionBlock<UploadPartInfo>(async uploadPart =>
            {
                try
                {
                    string blockName = uploadDescriptor.UploadFileType == UploadFileType.File
                        ? $"{Name} upload: {uploadDescriptor.OriginalFilePath}, Part {uploadPart.PartNumber}"
                        : $"{Name} signature upload: {uploadDescriptor.VersionPath}, Part {uploadPart.PartNumber}";

                    //Force the user to accept the transaction BEFORE starting the HttpClient!
                    await WaitForProceedSignalAsync(@$"Next upload: {blockName}", linkedToken);

                    var canceled = linkedToken.IsCancellationRequested || IsStopped();
                    if (canceled)
                        return;

                    // ReSharper disable once AccessToModifiedClosure
                    if (uploadFailed) return;

                    // Each part gets a 15-minute timeout per attempt and at least 300000 ms (5
                    // minutes) between attempts. It gets 2 retries if _isSinglePart is already set
                    // when this call is made, otherwise 12.
                    var result = await SynchronizationHelper.CloudActivityExecutor.TryActivityAsync(
                        async cancellationToken => await UploadPartAsync(uploadDescriptor, uploadPart, cancellationToken),
                        blockName,
                        preHandler: null,
                        postAction: null,
                        // ReSharper disable once AccessToModifiedClosure
                        errorHandler: async exception => await HandleUploadExceptionAsync(exception, uploadDescriptor.UploadTask),
                        resultHandler: CheckPartUploadResultAsync,
                        finalAction: async () => await PostPartUploadAsync(uploadDescriptor, uploadPart),
                        timeout: TimeSpan.FromMinutes(15), maxRetries: _isSinglePart ? (uint)2 : 12,
                        minAttemptDelay: (uint)TimeSpan.FromMinutes(5).TotalMilliseconds, logger: null,
                        logLevel: LogLevel.Information, ignoreStopped: true, 
                        cancellationToken: linkedToken);

                    // A false result from the executor, after its retries, sets the shared flag
                    // and faults the block, so awaiting Completion in the producer throws.
                    uploadFailed = !result;
                    if (uploadFailed)
                        throw new Exception("Part upload failed.");

                    uploadDescriptor.Progress = uploadPart.Progress;
                    uploadDescriptor.CurrentPart = uploadPart.PartNumber;

                    await (uploadDescriptor.UploadProgressHandler?.Invoke(uploadDescriptor.UploadTask) ?? 
                           Task.FromResult(uploadDescriptor.UploadTask));
                }
                finally
                {
                    // Cancelling the base source on a stop or failure propagates through the
                    // linked tokens to the producer and the queue.
                    if (IsStopped() || uploadFailed)
                        CancellationTokenSource?.Cancel();

                    uploadPart.PartContent?.Dispose();

                    // Part files are deleted after a success or a skip. After a failure they are
                    // kept, unless the content is a Delta version.
                    if (!uploadFailed || uploadDescriptor.UploadTask?.UploadRequestEvent?.LocalVersionInfo?.ContentType == VersionContentType.Delta)
                    {
                        if (File.Exists(uploadPart.PartPath))
                            File.Delete(uploadPart.PartPath);
                    }
                }
            }, new ExecutionDataflowBlockOptions {BoundedCapacity = uploadDescriptor.PartQueueCapacity, MaxDegreeOfParallelism = 1,CancellationToken = linkedToken});

            try
            {
                try
                {
                    // Part files are written in the runtime temp folder under the version file's
                    // name.
                    var partPath = Path.Join(IRuntimeInfo.TempFolderPathS, Path.GetFileName(uploadDescriptor.VersionPath));
                    // The splitter is given the partition length and CurrentPart - 1 along with
                    // the path, and calls PartHandlerAsync as parts are written.
                    await using var fileStream = new FileSplitterStream(partPath, uploadDescriptor.PartitionLength, uploadDescriptor.CurrentPart - 1, linkedToken);

                    long versionStreamLength;

                    await using var versionStream = await GetVersionStreamAsync(uploadDescriptor);
                    // Called by the splitter for each finished part file. Throwing here aborts the
                    // compression copy.
                    async Task PartHandlerAsync(string partPath, int partNumber, long length, bool isLast)
                    {
                        var canceled = linkedToken.IsCancellationRequested || IsStopped();
                        if (canceled)
                            throw new OperationCanceledException("App is stopped!");

                        if (uploadFailed) throw new Exception("Part upload failed.");

                        long position = 0;
                        try
                        {
                            // Position can throw on some streams. The fallback below uses the
                            // larger of the StreamBase read counters and the inner stream's
                            // disk-read count, and a failing inner stream counts as 0.
                            position = versionStream!.Position;
                        }
                        catch (Exception)
                        {
                            var stream = versionStream as StreamBase;
                            ulong numberOfBytesReadFromDiskSoFar = 0;
                            var totalBytesRead = Math.Max(stream?.Statistics.TotalBytesRead ?? 0, stream?.TotalBytesRead ?? 0);
                            try
                            {
                                numberOfBytesReadFromDiskSoFar = (ulong) (stream?.InnerStream is null ? 0 : stream.InnerStream.NumberOfBytesReadFromDiskSoFar);
                            }
                            catch
                            {
                            }
                            finally
                            {
                                position = Math.Max((long)numberOfBytesReadFromDiskSoFar, totalBytesRead);
                            }
                        }
                        
                        // Progress is the share of the source already read; for example, 50 MB
                        // read of a 200 MB version stream gives 0.25.
                        currentPartInfo = new UploadPartInfo
                        {
                            IsLast = isLast,
                            Length = length,
                            OperationId = uploadDescriptor.OperationId,
                            PartNumber = partNumber,
                            PartPath = partPath,
                            UploadId = uploadDescriptor.UploadId,
                            Progress = (double)position / versionStream!.Length
                        };
                        // This waits while the bounded queue is full, which slows compression down
                        // to the upload pace.
                        await uploadQueue.SendAsync(currentPartInfo, linkedToken);
                        // Completing the queue on the last part lets the await on Completion below
                        // finish once that part is processed.
                        if (isLast)
                            uploadQueue.Complete();
                    }

                    fileStream.PartHandlerAsync = PartHandlerAsync;
                    versionStreamLength = await CopyVersionContentAsync(uploadDescriptor, versionStream, fileStream, linkedToken);
                    // If the queue worker threw, the block is faulted and this await rethrows into
                    // the catch below.
                    await uploadQueue.Completion;
                    // TotalPart is taken from the recorded parts only after every queued part has
                    // finished.
                    uploadDescriptor.UploadTask.TotalPart = uploadDescriptor.Parts.Count; //Set this here!!!! DO NOT REMOVE!!!
                    await (uploadDescriptor.UploadProgressHandler?.Invoke(uploadDescriptor.UploadTask) ?? 
                           Task.FromResult(uploadDescriptor.UploadTask));

                    if (uploadFailed is false)
                    {
                        if (uploadDescriptor.UploadFileType == UploadFileType.File)
                        {
                            // The save handler receives the byte count returned by
                            // CopyVersionContentAsync, and only after a successful File upload.
                            await (CloudFileSaveHandler?.Invoke(versionStreamLength) ?? Task.CompletedTask).ConfigureAwait(false);
                        }
                    }

                    uploadDescriptor.IsUploadSuccessful = !uploadFailed;
                    return uploadDescriptor.IsUploadSuccessful;
                }
                catch (Exception)
                {
                    // On any exception the queue is completed and the shared source cancelled, so
                    // pending parts stop. The worker is then awaited before the task's version and
                    // signature streams are disposed.
                    uploadQueue.Complete();
                    CancellationTokenSource?.Cancel();
                    await uploadQueue.Completion;

                    uploadDescriptor.UploadTask?.UploadRequestEvent?.LocalVersionInfo?.VersionStream?.Dispose();
                    uploadDescriptor.UploadTask?.UploadRequestEvent?.LocalVersionInfo?.SignatureStream?.Dispose();
                    throw;
                }
            }
            finally
            {
                // Releases the last part's content if it was left open; Complete is repeated here
                // because a block ignores extra Complete calls.
                currentPartInfo?.PartContent?.Dispose();
                uploadQueue.Complete();
            }
        }
        finally
        {
            cts?.Dispose();
        }
    }
    
    /// <summary>
    /// Uploads one part file and verifies the server eTag against a local MD5 hash, throwing on any
    /// mismatch so the executor retries. Content is reopened on each call because
    /// PostPartUploadAsync disposes it after every attempt.
    /// </summary>
    protected virtual async Task<bool> UploadPartAsync(IUploadDescriptor uploadDescriptor, UploadPartInfo uploadPart, CancellationToken cancellationToken)
    {
        var md5Hash = string.Empty;
        uploadPart.PartContent?.Dispose();
        uploadPart.PartContent = new FileStream(uploadPart.PartPath, FileMode.Open, FileAccess.Read);
        // A File whose first part is also its last is sent as one plain upload on the operation,
        // not as a part, and is not added to Parts.
        if (uploadPart is {IsLast: true, PartNumber: 1} && uploadDescriptor.UploadFileType == UploadFileType.File)
        {
            _isSinglePart = true;
            md5Hash = FileSystemExtensions.CalculateFileHashWithMd5Algorithm(uploadPart.PartContent);
            uploadPart.PartContent.Seek(0, SeekOrigin.Begin);
            var etag =  await uploadDescriptor.UploadFileAsync(uploadDescriptor.OperationId, uploadPart.PartContent, false, cancellationToken);
            etag = etag?.Replace("\"", "")?.Replace("\\", "");
            // Quote and backslash characters are removed from the eTag. Guid.TryParse accepts 32
            // hex digits, so the segment before any '-' must have the shape of an MD5 hex digest.
            var checkEtag = etag?.Split("-")?.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(checkEtag) || !Guid.TryParse(checkEtag, out _))
            {
                Logger.LogError("Stream checksum Unidentified eTag: {eTag}, operation: {operationId}, partNumber: {partNumber}", checkEtag,
                    uploadDescriptor.OperationId, uploadPart.PartNumber);
                throw new Exception("False Multi-part upload failed!");
            }
            // This is an ordinal, case-sensitive comparison, so the local hash text must match the
            // eTag exactly.
            if(etag != md5Hash)
            {
                Logger.LogError(" Stream uploaded part checksum did not match. eTag: {eTag}, local hash:{md5Hash}, operation: {operationId}, partNumber: {partNumber}",etag, md5Hash, uploadDescriptor.OperationId,
                    uploadPart.PartNumber);
                throw new Exception(" False Multi-part upload failed. upload hash did not match !");
            }
            return true;
        }
        
        uploadDescriptor.CurrentPart = uploadPart.PartNumber;
        await (uploadDescriptor.UploadProgressHandler?.Invoke(uploadDescriptor.UploadTask) ?? Task.CompletedTask);

        // Only uploadPart.Length bytes are hashed, and the stream is rewound afterwards so the
        // upload sends the same bytes.
        md5Hash = FileSystemExtensions.CalculatePartHashWithMd5Algorithm(uploadPart.PartContent, uploadPart.Length);
        uploadPart.PartContent.Seek(0, SeekOrigin.Begin);

        var etag = await uploadDescriptor.UploadPartAsync(uploadPart, cancellationToken);
        etag = etag?.Replace("\"", "")?.Replace("\\", "");
        // Unlike the single-part branch, the whole cleaned eTag must parse as a Guid, not just the
        // segment before a dash.
        if (string.IsNullOrWhiteSpace(etag) || !Guid.TryParse(etag, out _))
        {
            Logger.LogError("Stream checksum Unidentified eTag: {eTag}, operation: {operationId}, partNumber: {partNumber}", etag, uploadDescriptor.OperationId, uploadPart.PartNumber);
            throw new Exception($"Unidentified eTag: '{etag}'");
        }
        if(md5Hash != etag)
        {
            Logger.LogError("Stream uploaded part checksum did not match. eTag: {eTag},local hash:{md5Hash} operation: {operationId}, partNumber: {partNumber}", etag, md5Hash, uploadDescriptor.OperationId, uploadPart.PartNumber);
            throw new Exception("Stream uploaded part checksum did not match!");
        }
        
        // Parts are recorded only after verification; FinalizeUpload sends exactly these eTags.
        var part = new PartInfo
        {
            ETag = etag,
            TaskId = uploadDescriptor.Id,
            Length = uploadPart.Length,
            PartNumber = uploadPart.PartNumber,
            UploadedAt = DateTime.Now,
            Progress = uploadPart.Progress
        };
        uploadDescriptor.Parts.Add(part);
        return true;
    }

    /// <summary>
    /// The executor's result handler simply passes the upload result through.
    /// </summary>
    protected virtual Task<bool> CheckPartUploadResultAsync(bool isUploaded) => Task.FromResult(isUploaded);

    /// <summary>
    /// Runs as the executor's final action after each part, so content from a failed attempt is
    /// closed before any retry reopens it.
    /// </summary>
    protected virtual Task<bool> PostPartUploadAsync(IUploadDescriptor uploadDescriptor,
        UploadPartInfo uploadPart)
    {
        uploadPart.PartContent?.Dispose();
        uploadPart.PartContent = null;
        return Task.FromResult(true);
    }

    protected virtual Task<Stream> GetVersionStreamAsync(IUploadDescriptor uploadDescriptor)
        => Task.FromResult<Stream>(new FileStream(uploadDescriptor.VersionPath, FileMode.Open, FileAccess.Read, FileShare.None));
    
    /// <summary>
    /// Returns the byte count reported by the compressor. Both streams are set to be closed by the
    /// compressor, including the splitter passed as destination.
    /// </summary>
    protected virtual async Task<long> CopyVersionContentAsync(IUploadDescriptor uploadDescriptor, Stream versionStream, Stream destination, CancellationToken cancellationToken)
    {
        var bytes = await _streamCompressor.CompressAsync(versionStream, destination, options =>
        {
            options.Algorithm = CompressionAlgorithm;
            options.CloseInputStream = true;
            options.CloseOutputStream = true;
            options.CancellationToken = cancellationToken;
        });        
            
        return bytes;
    }

    protected virtual async Task<bool> FinalizeUpload(IUploadDescriptor uploadDescriptor,
        CancellationToken ct = default)
    {
        Logger.LogDebug("Finalizing upload. File: {uploadDescriptorVersionPath}, IsCancellationRequested: {ctIsCancellationRequested}", uploadDescriptor.VersionPath, ct.IsCancellationRequested);
        FinalizeUploadInfo input = new()
        {
            OperationId = uploadDescriptor.OperationId,
            UploadId = uploadDescriptor.UploadId,
            PartsInfo = uploadDescriptor.Parts.ToDictionary(p => p.PartNumber, p => p.ETag)
        };

        return await uploadDescriptor.FinalizeUploadAsync(input, ct);
    }

    /// <summary>
    /// Signatures longer than PartLength go through their own multi-part session. Smaller ones, or
    /// a multi-part attempt that did not report true, fall back to the base single-part upload. For
    /// example, with PartLength 8 MiB a 10 MiB signature takes the multi-part path and a 3 MiB one
    /// goes straight to the base upload.
    /// </summary>
    protected override async Task<bool?> UploadSignatureAsync(IUploadDescriptor uploadDescriptor, CancellationToken ct = default)
    {
        var task = uploadDescriptor.UploadTask;
        // Null tells StartNewAsync that no signature exists, so both signature finalization and
        // signature cancellation are skipped.
        if (task.SignaturePath == null) return null;
        try
        {
            if (new FileInfo(task.SignaturePath).Length > _synchronizationConfiguration.PartLength)
            {
                Logger.LogDebug("Starting signature upload for multi-part file: {uploadDescriptorUploadTaskFile}\n\tSignature file path: {uploadDescriptorVersionPath}", uploadDescriptor.UploadTask?.File, uploadDescriptor.VersionPath);

                var response = await _streamApi.InitMultiPartSignatureUploadAsync(task.OperationId, ct);
                // Setting UploadId here is what later allows StartNewAsync to finalize the
                // signature.
                uploadDescriptor.UploadId = response;
                uploadDescriptor.IsUploadSuccessful = await UploadFileAsync(uploadDescriptor, ct);
                uploadDescriptor.IsUploadSuccessful.ThrowIf(false,
                    $"Signature upload failed! File Path: {task.File.Path}");
            }

            // The base upload runs only when the multi-part path did not already report true.
            uploadDescriptor.IsUploadSuccessful = uploadDescriptor.IsUploadSuccessful is true
                                                  || await base.UploadSignatureAsync(uploadDescriptor, ct) is true;
        }
        catch (Exception e)
        {
            // Every exception from either path is logged and reported as false rather than
            // rethrown.
            Logger.LogError(e, "Signature upload failed! File Path: {BackupFilePath}", task.File.Path);
            return false;
        }

        return uploadDescriptor.IsUploadSuccessful;
    }
}
