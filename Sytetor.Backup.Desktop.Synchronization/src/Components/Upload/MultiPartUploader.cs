/*
 * Uploads one backup file version and then its signature to the stream API in parts, then
 * completes or cancels each multipart session. StartNewAsync runs a fixed chain of phases: init,
 * file upload, file finalize or multipart cancel, signature upload, and signature finalize or
 * cancel. Each phase runs only when the phases before it succeeded and the caller's token is not
 * cancelled. UploadFileAsync compresses the source into a FileSplitterStream, whose per-part
 * callback feeds an ActionBlock that uploads parts one at a time and checks each returned eTag
 * against a local MD5. The _isSinglePart field and the inherited CancellationTokenSource are
 * shared between the phases and are reset or refreshed around each one.
 */
using System.Runtime.ExceptionServices;
using System.Threading.Tasks.Dataflow;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Stream;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Microsoft.Extensions.Logging;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;
using File = System.IO.File;
using Sytetor.Backup.Desktop.Synchronization.Tools.Streams;
using Sytetor.Backup.Desktop.Interoperability.Utility.Streams;

namespace Sytetor.Backup.Desktop.Synchronization.Components.Upload;

/// <summary>
/// Reuses the base class for init, end-of-upload and small signatures, and overrides the file
/// upload and large-signature upload with part-based transfers.
/// </summary>
public class MultiPartUploader : SinglePartUploaderSimple
{
    /// <summary>
    /// Only PartLength is read from it, as the signature size above which the signature also goes
    /// multipart. The separate config argument is passed to the base class.
    /// </summary>
    private readonly ISynchronizationConfiguration _synchronizationConfiguration;
    private readonly IStreamApiClient _streamApi;
    protected readonly ISynchronizationHelper SynchronizationHelper;
    /// <summary>
    /// UploadPartAsync sets this when the first part of a File upload is also the last.
    /// StartNewAsync reads it after the file phase and clears it before the next phase.
    /// </summary>
    private bool _isSinglePart;

    public MultiPartUploader(
        ISynchronizationConfiguration synchronizationConfiguration,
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
        try
        {
            // The constructor flag is true when the task already carries an UploadId before init
            // runs.
            var sync = new SynchronizationDescriptor(!string.IsNullOrWhiteSpace(uploadTask.UploadId))
            {
                Name = Name
            };

            sync.IsInitializationSuccessful = await InitUploadAsync(uploadTask, ct);
            sync.FileDescriptor = CreateUploadDescriptor(UploadFileType.File, uploadTask);
            sync.SignatureDescriptor = CreateUploadDescriptor(UploadFileType.Signature, uploadTask);

            // The lambdas read sync's descriptors when they are invoked, and each one receives the
            // linked token that RunPhaseAsync creates for its phase.
            var runFile = async (CancellationToken phaseCt) => await UploadFileAsync(sync.FileDescriptor, phaseCt);
            var runFinalize = async (CancellationToken phaseCt) => await FinalizeUpload(sync.FileDescriptor, phaseCt);
            var runFileCancel = async (CancellationToken phaseCt) => await sync.FileDescriptor.CancelMultipartUploadAsync(sync.FileDescriptor.OperationId, sync.FileDescriptor.UploadId, phaseCt);
            var runSignature = async (CancellationToken phaseCt) => await UploadSignatureAsync(sync.SignatureDescriptor, phaseCt);
            var runSignFinalize = async (CancellationToken phaseCt) => await FinalizeUpload(sync.SignatureDescriptor, phaseCt);
            var runSignCancel = async (CancellationToken phaseCt) => await sync.SignatureDescriptor.CancelMultipartUploadAsync(sync.SignatureDescriptor.OperationId, sync.SignatureDescriptor.UploadId, phaseCt);

            // Cleared so that the value read after the file phase reflects only that phase.
            _isSinglePart = false;
            // Null means skipped, because init failed or the caller cancelled. True or false is
            // the phase result.
            sync.IsFileUploadSuccessful = sync.IsInitializationSuccessful == true && !ct.IsCancellationRequested ? await RunPhaseAsync("FileUpload", uploadTask, ct, runFile) : null;
            sync.IsFileSinglePart = _isSinglePart;
            // A single-part file is sent whole through the descriptor's UploadFileAsync, so the
            // task records exactly one part.
            if (sync.IsFileSinglePart)
                uploadTask.TotalPart = 1;
            // Finalize and multipart cancel exclude each other. A multi-part file is finalized,
            // while a single-part file has its open multipart session cancelled instead.
            sync.IsFileFinalizationSuccessful = sync.IsFileUploadSuccessful == true && !sync.IsFileSinglePart && !ct.IsCancellationRequested ? await RunPhaseAsync("FileFinalize", uploadTask, ct, runFinalize) : null;
            sync.IsFileMultipartCancellationSuccessful = sync.IsFileUploadSuccessful == true && sync.IsFileSinglePart && !ct.IsCancellationRequested ? await RunPhaseAsync("FileMultipartCancel", uploadTask, ct, runFileCancel) : null;

            // Cleared so the signature phase starts from false.
            _isSinglePart = false;
            
            // After a successful initialization, a skipped phase (null) counts as successful from
            // here on.
            if (sync.IsInitializationSuccessful == true)
            {
                sync.IsFileUploadSuccessful ??= true;
                sync.IsFileFinalizationSuccessful ??= true;
            }

            // Example: init true, file upload true, single part. Finalize was skipped (null) and
            // became true above, so the signature phase runs whatever the cancel phase returned.
            sync.IsSignatureUploadSuccessful = sync.IsFileUploadSuccessful == true && (sync.IsFileFinalizationSuccessful == true || sync.IsFileMultipartCancellationSuccessful == true) && !ct.IsCancellationRequested ? await RunPhaseAsync("SignatureUpload", uploadTask, ct, runSignature) : null;
            sync.IsSignatureSinglePart = _isSinglePart;
            // Requires a non-empty signature UploadId, which UploadSignatureAsync assigns when it
            // opens a multipart session for an oversized signature.
            sync.IsSignatureFinalizationSuccessful = sync.IsSignatureUploadSuccessful == true && !sync.IsSignatureSinglePart && !ct.IsCancellationRequested && !string.IsNullOrWhiteSpace(sync.SignatureDescriptor.UploadId) ? await RunPhaseAsync("SignatureFinalize", uploadTask, ct, runSignFinalize) : null;
            sync.IsSignatureMultipartCancellationSuccessful = sync.IsSignatureUploadSuccessful == true && sync.IsSignatureSinglePart && !ct.IsCancellationRequested && !string.IsNullOrWhiteSpace(sync.SignatureDescriptor.UploadId) ? await RunPhaseAsync("SignatureMultipartCancel", uploadTask, ct, runSignCancel) : null;

            Logger.LogDebug("Overall multi-part synchronization result: {sync}", sync);

            // Checked after logging so the phase results are still logged on cancellation.
            // EndUploadAsync and ThrowIfFailed are skipped.
            if (ct.IsCancellationRequested)
                throw new OperationCanceledException(ct);

            // Runs before ThrowIfFailed, so it is reached even when a phase reported false.
            await EndUploadAsync(uploadTask, ct);
            
            // Throw exceptions if there is any anomaly
            sync.ThrowIfFailed();
        }
        finally
        {
            // Drops the source left by the last phase so that the next task's first RunPhaseAsync
            // starts from a new one.
            CancellationTokenSource?.Dispose();
            CancellationTokenSource = null;
        }
    }

    /// <summary>
    /// Refreshes the shared source and then links it with the caller's token. Cancelling either
    /// token stops the phase. Exceptions from the phase propagate after the link is disposed.
    /// </summary>
    private async Task<TResult> RunPhaseAsync<TResult>(string phaseName, UploadTask uploadTask, CancellationToken outerCt, Func<CancellationToken, Task<TResult>> phase)
    {
        // Runs before the linked source is built because the phase body reaches
        // CancellationTokenSource directly and may cancel it.
        EnsureFreshCancellationTokenSource(phaseName, uploadTask);
        var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(outerCt, CancellationTokenSource.Token);
        try
        {
            return await phase(linkedTokenSource.Token);
        }
        finally
        {
            linkedTokenSource?.Dispose();
        }
    }

    protected override async Task<bool> InitUploadAsync(UploadTask task, CancellationToken ct = default)
    {
        // A multipart session is opened up front for version files at a path (as the older copy in
        // MultiPartUploader.OlderCopy.cs has it), email backup or volume shadow files that have no UploadId
        // yet. The surrounding quotes in the returned id are trimmed.
        if (string.IsNullOrWhiteSpace(task.UploadId)
            && (task.UploadRequestEvent?.LocalVersionInfo?.ContentType is VersionContentType.Stream or VersionContentType.Path || task.File.FileVersioningType == FileVersioningType.Usn))
        {
            var uploadId = await _streamApi.InitMultiPartUploadAsync(task.OperationId, ct);
            task.UploadId = uploadId.Trim('"');
        }
        
        // The base initialization always runs, including after a session was opened here, and its
        // result is what this method returns.
        return await base.InitUploadAsync(task, ct);
    }

    protected virtual IUploadDescriptor CreateUploadDescriptor(UploadFileType uploadFileType, UploadTask uploadTask)
    {
        // Only the File descriptor gets UploadTaskSaveHandler. The signature descriptor gets null.
        return SynchronizationHelper.Context.ObjectFactory.CreateUploadDescriptor(uploadFileType, uploadTask, _streamApi, uploadFileType == UploadFileType.File ? UploadTaskSaveHandler : null);
    }

    protected virtual async Task<bool?> UploadFileAsync(IUploadDescriptor uploadDescriptor, CancellationToken ct = default)
    {
        // Upload the file in chunks and call the appropriate methods for its life-cycle
        Logger.LogInformation("Starting {fileType} upload: {uploadDescriptorOriginalFilePath}",uploadDescriptor.UploadFileType,uploadDescriptor.OriginalFilePath);
        
        // Waits for the proceed signal before opening any stream or temp file.
        await WaitForProceedSignalAsync($"Next upload: {uploadDescriptor.OriginalFilePath}", ct);
        
        // Throws instead of returning false, so the phase fails through RunPhaseAsync rather than
        // reporting a result.
        if (ct.IsCancellationRequested || IsStopped())
            throw new OperationCanceledException();
        
        // On a resume where every part is already recorded there is nothing to send. True is
        // returned so the recorded parts go on to finalization. A null PartInfos never matches.
        if (uploadDescriptor.UploadFileType == UploadFileType.File && uploadDescriptor.UploadTask.PartInfos?.Count == uploadDescriptor.UploadTask.TotalPart)
            return true;

        // Create a linked cancellation token for this phase so every child operation
        // (including uploads) can be canceled without poisoning the outer caller token.
        var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(ct, CancellationTokenSource!.Token);

        // The null-forgiving access above relies on RunPhaseAsync having created the source. Both
        // the file phase and the large-signature path reach this point through it.
        try
        {
            // Complete multi-part upload using a Dataflow queue based on the upload part descriptors
            var linkedToken = linkedTokenSource.Token;
            // Holds the most recent part so that the outer finally can dispose its content if the
            // loop stops early.
            UploadPartInfo? currentPartInfo = null;
            // Shared between the splitter callback (the producer) and HandleUploadAsync (the
            // consumer). Once it is true, the producer throws and the consumer skips its remaining
            // parts.
            bool uploadFailed = false;
            // A degree of parallelism of 1 uploads parts strictly one at a time and in order.
            // BoundedCapacity makes SendAsync in the part handler wait while the queue is full,
            // which limits how many part files the splitter writes ahead.
            var uploadQueue = new ActionBlock<UploadPartInfo>(HandleUploadAsync, new ExecutionDataflowBlockOptions
            {
                BoundedCapacity = uploadDescriptor.PartQueueCapacity,
                MaxDegreeOfParallelism = 1,
                CancellationToken = linkedToken,
            });

            Stream? versionStream = null;

            try
            {
                versionStream = await GetVersionStreamAsync(uploadDescriptor);
                // Archive entries only log which kind of source stream is used.
                if (uploadDescriptor.UploadTask.File.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.Archive)
                {
                    if (versionStream is IdentifiedStream identifiedStream)
                        Logger.LogDebug("Multipart upload for the file '{file}' is being performed using existing stream at path: {fileStreamPath}",uploadDescriptor.UploadTask.File,identifiedStream.Id);
                    else
                    {
                        if (versionStream == null)
                            Logger.LogDebug("Multipart upload didn't use the file '{file}'. Instance already was null",uploadDescriptor.UploadTask.File);
                        else if (versionStream is FileStream fileStream)
                            Logger.LogDebug("Multipart upload for the file '{file}' is being performed using direct access path: {directAccessPath}",uploadDescriptor.UploadTask.File,fileStream.Name);
                        else
                            Logger.LogDebug("Multipart upload for the file '{file}' is being performed over an unknown direct access path",uploadDescriptor.UploadTask.File);
                    }
                }
                
                // Part files go into the temp folder under the version file's name. The start
                // index is CurrentPart - 1, for example 3 when part 4 was the last one recorded.
                var tempName = Path.Join(IRuntimeInfo.TempFolderPathS,
                    Path.GetFileName(uploadDescriptor.VersionPath));
                
                await using var partStream = new FileSplitterStream(tempName,
                    uploadDescriptor.PartitionLength, uploadDescriptor.CurrentPart - 1, linkedToken);

                // The splitter calls this for each finished part file with its path, number,
                // length and last flag. Its exceptions abort the copy below.
                partStream.PartHandlerAsync = async (partPath, partNumber, length, isLast) =>
                {
                    if (linkedToken.IsCancellationRequested || IsStopped())
                        throw new OperationCanceledException("App is stopped!");

                    if (uploadFailed)
                        throw new Exception("Part upload failed.");

                    long pos = 0L;
                    // Position is read for progress, but some wrapped streams throw on it. In that
                    // case the largest available read counter is used.
                    try
                    {
                        pos = versionStream.Position;
                    }
                    catch (Exception)
                    {
                        var streamBase = versionStream as StreamBase;
                        ulong bytesReadFromDisk = 0ul;
                        var totalBytesRead = Math.Max(streamBase?.Statistics.TotalBytesRead ?? 0L, streamBase != null ? streamBase.TotalBytesRead : 0L);
                        try
                        {
                            // Dynamic binding reads NumberOfBytesReadFromDiskSoFar when the inner
                            // stream has it. Any failure, including a missing member or a null
                            // cast to ulong, leaves the value at 0.
                            dynamic? innerStream = streamBase?.InnerStream;
                            bytesReadFromDisk = (ulong)innerStream?.NumberOfBytesReadFromDiskSoFar;
                        }
                        catch
                        {
                        }
                        pos = Math.Max((long)bytesReadFromDisk, totalBytesRead);
                    }

                    // Progress is a fraction of the source length. For example, a position of 50
                    // MB on a 200 MB stream gives 0.25.
                    currentPartInfo = new UploadPartInfo
                    {
                        IsLast = isLast, Length = length, OperationId = uploadDescriptor.OperationId, PartNumber = partNumber,
                        PartPath = partPath, UploadId = uploadDescriptor.UploadId, Progress = pos / (double)versionStream.Length
                    };

                    await uploadQueue.SendAsync(currentPartInfo, linkedToken);
                    
                    // Completing the block after the last part lets Completion finish once the
                    // queued parts drain.
                    if (isLast) uploadQueue.Complete();
                };

                // Compressing into partStream is what produces the parts. The returned length is
                // the compressed byte count passed to CloudFileSaveHandler.
                var copiedLength = await CopyVersionContentAsync(uploadDescriptor, versionStream, partStream, linkedToken);

                // If a part handler threw, Completion faults here and control moves to the catch.
                await uploadQueue.Completion;

                if (linkedToken.IsCancellationRequested || IsStopped())
                    throw new OperationCanceledException("Multi-part upload interrupted before all parts were uploaded.");

                // The count comes from recorded parts. A single-part upload records none, and
                // StartNewAsync then overrides the total to 1.
                uploadDescriptor.UploadTask.TotalPart = uploadDescriptor.Parts.Count;
                await (uploadDescriptor.UploadProgressHandler?.Invoke(uploadDescriptor.UploadTask) ?? Task.FromResult(uploadDescriptor.UploadTask));

                // Called only for File uploads with no failed part, with the compressed length.
                if (!uploadFailed && uploadDescriptor.UploadFileType == UploadFileType.File && CloudFileSaveHandler != null)
                {
                    await CloudFileSaveHandler(copiedLength)
                        .ConfigureAwait(false);
                }
                
                uploadDescriptor.IsUploadSuccessful = !uploadFailed;
                
                if (uploadDescriptor.UploadTask.File.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.Archive)
                {
                    if (versionStream is IdentifiedStream identifiedStream)
                        Logger.LogDebug("Multipart upload for the file '{file}' is releasing existing stream at path: {fileStreamPath}",uploadDescriptor.UploadTask.File,identifiedStream.Id);
                    else
                    {
                        if (versionStream == null)
                            Logger.LogDebug("Multipart upload didn't release the file '{file}'. Instance already was null",uploadDescriptor.UploadTask.File);
                        else if (versionStream is FileStream fileStream)
                            Logger.LogDebug("Multipart upload for the file '{file}' is releasing the direct access path: {directAccessPath}",uploadDescriptor.UploadTask.File,fileStream.Name);
                        else
                            Logger.LogDebug("Multipart upload for the file '{file}' is relasing an unknown direct access path",uploadDescriptor.UploadTask.File);
                    }
                }
                
                return uploadDescriptor.IsUploadSuccessful;
            }
            catch (Exception e)
            {
                // Captured so the original stack trace survives the cleanup awaits before it is
                // rethrown.
                ExceptionDispatchInfo? capturedException = ExceptionDispatchInfo.Capture(e);
                
                // Stops further parts from being accepted. The shared source is then cancelled to
                // interrupt the part in flight, and the block's own fault is swallowed while it
                // drains.
                uploadQueue.Complete();

                Logger.LogInformation(e, "Cancelling upload token after {fileType} upload exception. File: {file}",uploadDescriptor.UploadFileType,uploadDescriptor.UploadTask?.File);
                CancellationTokenSource?.Cancel();

                try
                {
                    await uploadQueue.Completion;
                }
                catch
                {
                }
                
                // Disposes the request event's version and signature streams after a failure.
                uploadDescriptor.UploadTask?.UploadRequestEvent?.LocalVersionInfo?.VersionStream?.Dispose();
                uploadDescriptor.UploadTask?.UploadRequestEvent?.LocalVersionInfo?.SignatureStream?.Dispose();

                capturedException?.Throw();
                return false;
            }
            finally
            {
                currentPartInfo?.PartContent?.Dispose();
                uploadQueue.Complete();

                // An IdentifiedStream is left open here. Any other stream, including those opened
                // by GetVersionStreamAsync, is disposed.
                if (versionStream != null && versionStream is not IdentifiedStream)
                    await versionStream.DisposeAsync();
            }

            // local function for handling upload use cases
            async Task HandleUploadAsync(UploadPartInfo uploadPart)
            {
                // Consumer for one queued part. It uploads the part, updates progress, and always
                // releases the part's content and usually its file.
                try
                {
                    await WaitForProceedSignalAsync($"Next upload: {uploadDescriptor.VersionPath}", linkedToken);

                    // Returns without marking a failure. The finally block still cleans up the
                    // part file.
                    if (linkedToken.IsCancellationRequested || IsStopped())
                        return;

                    if (uploadFailed)
                        return;

                    string partUploadName;

                    partUploadName = uploadDescriptor.UploadFileType == UploadFileType.File
                        ? $"{Name} upload: {uploadDescriptor.OriginalFilePath}, Part {uploadPart.PartNumber}"
                        : $"{Name} signature upload: {uploadDescriptor.VersionPath}, Part {uploadPart.PartNumber}";
                    
                    var runUpload = async (CancellationToken cancellationToken) => await UploadPartAsync(uploadDescriptor, uploadPart, cancellationToken);

                    var runPost = async () => await PostPartUploadAsync(uploadDescriptor, uploadPart);
                    
                    // The negated result of TryActivityAsync becomes uploadFailed. The timeout is
                    // 15 + 12×5 = 75 minutes while _isSinglePart is false and 15 + 2×5 = 25
                    // minutes once it is true. The value is read before this part's
                    // UploadPartAsync runs.
                    uploadFailed = !await SynchronizationHelper.CloudActivityExecutor.TryActivityAsync(		
                        runUpload,		
                        partUploadName,		
                        exceptionHandler: async (exception) =>
                        {
                            return await HandleUploadExceptionAsync(exception, uploadDescriptor.UploadTask);
                        },		
                        resultValidationHandler: CheckPartUploadResultAsync,		
                        cleanupHandler: runPost,		
                        executionTimeout: TimeSpan.FromMinutes(15) + (_isSinglePart ? 2 : 12) * TimeSpan.FromMinutes(5),		
                        ct: linkedToken);
                        
                    
                    // Throwing faults the ActionBlock, so the main path's await on Completion
                    // throws.
                    if (uploadFailed)
                        throw new Exception("Part upload failed.");
                    
                    // Updated only after a confirmed part, so CurrentPart names the last good
                    // part, from which the splitter's start index is derived.
                    uploadDescriptor.Progress = uploadPart.Progress;
                    uploadDescriptor.CurrentPart = uploadPart.PartNumber;
                    await (uploadDescriptor.UploadProgressHandler?.Invoke(uploadDescriptor.UploadTask) ?? Task.FromResult(uploadDescriptor.UploadTask));
                }
                finally
                {
                    // Cancelling the shared source unblocks a producer waiting in SendAsync on a
                    // full queue.
                    if (IsStopped() || uploadFailed)
                    {
                        Logger.LogInformation("Cancelling upload token (per-part) for {fileType}. Reason: {reason}. File: {file}, Part {part}",uploadDescriptor.UploadFileType,IsStopped() ? "component stopped" : "part upload failed",uploadDescriptor.UploadTask?.File, uploadPart.PartNumber);
                        
                        // Prevent possible stuck
                        CancellationTokenSource?.Cancel();
                    }
                    
                    // Release consumed stream
                    uploadPart.PartContent?.Dispose();
                    
                    // The part file is kept only when this part failed and the content type is
                    // Stream. In every other case it is deleted.
                    if (!(uploadFailed && uploadDescriptor.UploadTask?.UploadRequestEvent?.LocalVersionInfo?.ContentType == VersionContentType.Stream))
                    {
                        if (File.Exists(uploadPart.PartPath))
                            File.Delete(uploadPart.PartPath);
                    }
                }
            }
        }
        finally
        {
            linkedTokenSource.Dispose();
        }
    }

    /// <summary>
    /// Reopens the part file on every attempt and disposes any earlier handle, so a retry reads
    /// from the start.
    /// </summary>
    protected virtual async Task<bool> UploadPartAsync(IUploadDescriptor uploadDescriptor, UploadPartInfo uploadPart, CancellationToken cancellationToken)
    {
        var md5Hash = string.Empty;
        string? eTag;

        uploadPart.PartContent?.Dispose();
        uploadPart.PartContent = new FileStream(uploadPart.PartPath, FileMode.Open, FileAccess.Read);

        // Calculate part hash for multi-part single file transfer
        if (uploadPart.IsLast && uploadPart.PartNumber == 1 && uploadDescriptor.UploadFileType == UploadFileType.File)
        {
            _isSinglePart = true;
            md5Hash = uploadPart.PartContent.CalculateFileHashWithMd5Algorithm();

            uploadPart.PartContent.Seek(0, SeekOrigin.Begin);
            eTag = await uploadDescriptor.UploadFileAsync(uploadDescriptor.OperationId,uploadPart.PartContent,false,cancellationToken);
            // Strips quotes and backslashes, so "\"abc\"" becomes abc before the checks.
            eTag = eTag?.Replace("\"", "").Replace("\\", "");

            var possibleETag = eTag?.Split("-").FirstOrDefault();

            // A 32-hex-digit MD5 string parses as a Guid, so this accepts hex eTags. Only the text
            // before the first '-' is tested.
            if (string.IsNullOrWhiteSpace(possibleETag) ||
                !Guid.TryParse(possibleETag, out var parsedETag))
            {
                Logger.LogError(
                    "Stream checksum Unidentified eTag: {eTag}, operation: {operationId}, partNumber: {partNumber}",
                    possibleETag, uploadDescriptor.OperationId, uploadPart.PartNumber);
                throw new Exception("False Multi-part upload failed!");
            }

            // The whole eTag is compared, not only the part before '-', and the comparison is an
            // exact, case-sensitive string match.
            if (eTag != md5Hash)
            {
                Logger.LogError(
                    " Stream uploaded part checksum did not match. eTag: {eTag}, local hash:{md5Hash}, operation: {operationId}, partNumber: {partNumber}",
                    eTag, md5Hash, uploadDescriptor.OperationId, uploadPart.PartNumber);

                throw new Exception(" False Multi-part upload failed. upload hash did not match !");
            }

            return true;
        }

        // else spawn an asynchronous part upload request
        uploadDescriptor.CurrentPart = uploadPart.PartNumber;
        
        // Awaited before hashing. Without a handler it awaits a completed task.
        await (uploadDescriptor.UploadProgressHandler?.Invoke(uploadDescriptor.UploadTask) ?? Task.CompletedTask);
        
        // Hashes only the part's Length bytes, then rewinds so the upload sends the content from
        // the start.
        md5Hash = uploadPart.PartContent.CalculatePartHashWithMd5Algorithm(uploadPart.Length);

        uploadPart.PartContent.Seek(0, SeekOrigin.Begin);
        
        eTag = await uploadDescriptor.UploadPartAsync(uploadPart, cancellationToken);
        eTag = eTag?.Replace("\"", "").Replace("\\", "");

        // Same shape check as the single-part path, but on the full eTag.
        if (string.IsNullOrWhiteSpace(eTag) || !Guid.TryParse(eTag, out var _))
        {
            Logger.LogError("Stream checksum Unidentified eTag: {eTag}, operation: {operationId}, partNumber: {partNumber}",eTag,uploadDescriptor.OperationId,uploadPart.PartNumber);
            throw new Exception($"Unidentified eTag: '{eTag}'");
        }

        if (md5Hash != eTag)
        {
            Logger.LogError("Stream uploaded part checksum did not match. eTag: {eTag},local hash:{md5Hash} operation: {operationId}, partNumber: {partNumber}",eTag,md5Hash,uploadDescriptor.OperationId,uploadPart.PartNumber);
            throw new Exception("Stream uploaded part checksum did not match!");
        }

        // FinalizeUpload later maps these recorded PartNumber and ETag pairs into the completion
        // request.
        var part = new PartInfo
        {
            ETag = eTag, TaskId = uploadDescriptor.Id, Length = uploadPart.Length,
            PartNumber = uploadPart.PartNumber, UploadedAt = DateTime.Now,
            Progress = uploadPart.Progress
        };

        uploadDescriptor.Parts.Add(part);

        return true;
    }

    /// <summary>
    /// Passes the upload result through unchanged. Subclasses can tighten the validation.
    /// </summary>
    protected virtual Task<bool> CheckPartUploadResultAsync(bool isUploaded)
    {
        return Task.FromResult(isUploaded);
    }

    /// <summary>
    /// Used as the cleanup handler after each attempt so the part's file handle is released between
    /// retries.
    /// </summary>
    protected virtual Task<bool> PostPartUploadAsync(IUploadDescriptor uploadDescriptor, UploadPartInfo uploadPart)
    {
        uploadPart.PartContent?.Dispose();
        uploadPart.PartContent = null;
        return Task.FromResult(true);
    }

    /// <summary>
    /// Returns null when there is no signature path, which makes StartNewAsync skip signature
    /// finalize and cancel.
    /// </summary>
    protected override async Task<bool?> UploadSignatureAsync(IUploadDescriptor uploadDescriptor, CancellationToken ct = default)
    {
        var task = uploadDescriptor.UploadTask;
        
        if(task.SignaturePath == null)
            return default;
        
        try
        {
            // Example: with a PartLength of 100 bytes, a 150-byte signature opens its own
            // multipart session, while a 90-byte one goes straight to the base upload below.
            if (new FileInfo(task.SignaturePath ?? "").Length > _synchronizationConfiguration.PartLength)
            {
                Logger.LogDebug(
                    "Starting signature upload for multi-part file: {uploadDescriptorUploadTaskFile}\n\tSignature file path: {uploadDescriptorVersionPath}",
                    uploadDescriptor.UploadTask?.File, uploadDescriptor.VersionPath);
                var uploadId = await _streamApi.InitMultiPartSignatureUploadAsync(task.OperationId,ct);
                uploadDescriptor.UploadId = uploadId;

                uploadDescriptor.IsUploadSuccessful = await UploadFileAsync(uploadDescriptor,ct);
                ((bool?)uploadDescriptor.IsUploadSuccessful).ThrowIf(false,$"Signature upload failed! File Path: {task.File.Path}");
            }

            // Short-circuit: the base single-request upload runs only when the multipart path did
            // not already succeed.
            uploadDescriptor.IsUploadSuccessful = uploadDescriptor.IsUploadSuccessful == true || await base.UploadSignatureAsync(uploadDescriptor,ct) == true;
        }
        catch (Exception e)
        {
            // Every exception, including the ThrowIf above, becomes false here, so StartNewAsync
            // sees a failed phase rather than an exception.
            Logger.LogError(e,"Signature upload failed! File Path: {BackupFilePath}",task.File.Path);
            return false;
        }

        return uploadDescriptor.IsUploadSuccessful;
    }

    /// <summary>
    /// Signatures open from SignaturePath. Versions use the request event's stream when present.
    /// EmailBackup entries refuse the path fallback, and any other entry opens VersionPath with
    /// FileShare.None.
    /// </summary>
    protected virtual async Task<Stream> GetVersionStreamAsync(IUploadDescriptor uploadDescriptor)
    {
        Stream? versionStream;

        if (uploadDescriptor.UploadFileType == UploadFileType.Signature)
        {
            var signaturePath = uploadDescriptor.UploadTask?.SignaturePath;
            if (!string.IsNullOrWhiteSpace(signaturePath) && File.Exists(signaturePath))
            {
                return new FileStream(signaturePath, FileMode.Open, FileAccess.Read);
            }

            throw new InvalidOperationException(
                $"Cannot resolve signature stream for '{uploadDescriptor.VersionPath}'. " +
                $"SignaturePath '{signaturePath}' is missing or does not exist.");
        }

        versionStream = uploadDescriptor.UploadTask?.UploadRequestEvent?.LocalVersionInfo?.VersionStream;

        if (versionStream != null)
            return versionStream;

        if (uploadDescriptor.UploadTask?.File?.ManagedType.HasFlag(ManagedFileSystemEntry.ManagedFileSystemEntryType.EmailBackup) == true)
        {
            throw new InvalidOperationException(
                $"Cannot open EmailBackup file '{uploadDescriptor.VersionPath}' directly. " +
                $"The VSS stream was disposed and a new version must be created. " +
                $"This typically happens during upload retry scenarios.");
        }

        return new FileStream(uploadDescriptor.VersionPath, FileMode.Open, FileAccess.Read, FileShare.None);
    }

    /// <summary>
    /// Compresses with the base's CompressionAlgorithm and closes both streams when done. It
    /// returns the byte count the compressor reports.
    /// </summary>
    protected virtual async Task<long> CopyVersionContentAsync(IUploadDescriptor uploadDescriptor, Stream versionStream, Stream destination, CancellationToken cancellationToken)
    {
        return await _streamCompressor.CompressAsync(versionStream, destination, options =>
        {
            options.Algorithm = CompressionAlgorithm;
            options.CloseInputStream = true;
            options.CloseOutputStream = true;
            options.CancellationToken = cancellationToken;
        });
    }

    /// <summary>
    /// Builds a PartNumber to ETag map from the recorded parts. ToDictionary throws if two parts
    /// share a number.
    /// </summary>
    protected virtual async Task<bool> FinalizeUpload(
        IUploadDescriptor uploadDescriptor, CancellationToken ct = default)
    {
        Logger.LogDebug("Finalizing upload. File: {uploadDescriptorVersionPath}, IsCancellationRequested: {ctIsCancellationRequested}", uploadDescriptor.VersionPath, ct.IsCancellationRequested);
        
        var finalizeUploadInfo = new FinalizeUploadInfo
        {
            OperationId = uploadDescriptor.OperationId,
            UploadId = uploadDescriptor.UploadId,
            PartsInfo = uploadDescriptor.Parts.ToDictionary(p => p.PartNumber, p => p.ETag)
        };

        return await uploadDescriptor.FinalizeUploadAsync(finalizeUploadInfo,ct);
    }
}
