/*
 * Creates backup versions of a tracked file and rebuilds files from deltas. A never-synched file
 * gets a full base version: the file is copied when needed and a fresh signature is written. A
 * synched file gets a shift delta: the latest base signature is downloaded from the cloud, checked
 * against the known hash, and used to diff the current file. If the signature is unavailable,
 * mismatched, or the delta is too large, the shift path falls back to a base version. Signatures
 * live in a shared folder under the workspace. Both paths update the file's cached hash and hash
 * date as a side effect.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.VSS;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Utility;
using Sytetor.Backup.Desktop.Interoperability.Utility.Comparers;
using Sytetor.Backup.Desktop.Interoperability.Utility.Streams;
using Sytetor.Backup.Desktop.VersionManager.Components.BinaryDiff;
using Sytetor.Backup.Desktop.VersionManager.Factories;
using Octodiff.Core;
using ZstdNet;
using File = System.IO.File;
using FileInfo = System.IO.FileInfo;
using FileSystem = Sytetor.Backup.Desktop.Interoperability.Extensions.FileSystemExtensions;

namespace Sytetor.Backup.Desktop.VersionManager.Components.VersionManagement
{
    public class OctoVersionManager : ComponentBase<IVersionManagementContext>, IVersionManager
    {
        /// <summary>
        /// Octodiff-based engine that writes signatures, computes deltas against a signature, and
        /// applies deltas to a base.
        /// </summary>
        private readonly IBinaryDiff              _binaryDiff;
        private readonly IStreamFactory           _streamFactory;
        /// <summary>
        /// Size thresholds that CheckDeltaSize uses to decide whether a delta is acceptable or
        /// should be replaced by another version type.
        /// </summary>
        private readonly OctoDiffConfig           _octoDiffConfig;
        /// <summary>
        /// Folder that holds both the per-version signatures and the temporary downloaded base
        /// signatures.
        /// </summary>
        private readonly string                   _sigDir;
        /// <summary>
        /// Used only by CopyFileAsync, to read PST-managed sources.
        /// </summary>
        private readonly IVSSHelper               _vSSHelper;
        /// <summary>
        /// Each of these three clients serves one ManagedType (Db, PST or Raw) when
        /// EnsureSignatureAsync looks up cloud versions and starts a signature download.
        /// </summary>
        private readonly IDatabaseBackupFileApiClient _dbFileApiClient;
        /// <summary>
        /// Performs the actual signature download once an operation id has been obtained from one
        /// of the API clients.
        /// </summary>
        private readonly IFileDownloadService     _downloadService;
        private readonly IPstFileApiClient        _pstFileApiClient;
        private readonly IFileApiClient           _fileApiClient;
        /// <summary>
        /// Path equality check used to skip copying a file onto itself.
        /// </summary>
        private readonly FilesystemEntryPathComparer _filesystemEntryPathComparer = new();

        public OctoVersionManager(
            IBinaryDiff              binaryDiff,
            ILifetimeScope           lifetimeScope,
            IStreamFactory           streamFactory,
            OctoDiffConfig           octoDiffConfig,
            IVSSHelper               vSSHelper,
            IDatabaseBackupFileApiClient dbFileApiClient,
            IFileDownloadService     downloadService,
            IPstFileApiClient        pstFileApiClient,
            IFileApiClient           fileApiClient) : base(lifetimeScope)
        {
            _binaryDiff       = binaryDiff;
            _streamFactory    = streamFactory;
            _octoDiffConfig   = octoDiffConfig;
            // Every signature path in this class is built under this folder, so all signature
            // files share one directory per workspace.
            _sigDir           = Path.Join(IRuntimeInfo.WorkspacePathS, "Signatures");
            _vSSHelper        = vSSHelper;
            _dbFileApiClient  = dbFileApiClient;
            _downloadService  = downloadService;
            _pstFileApiClient = pstFileApiClient;
            _fileApiClient    = fileApiClient;
        }

        /// <summary>
        /// A missing SynchedAt means the cloud holds nothing for this file yet, so a base is
        /// required. Otherwise a delta is attempted, which may itself end up returning a base
        /// version.
        /// </summary>
        public async Task<VersionInfo> CreateVersionAsync(Interoperability.Domains.DataAccess.Model.File file, CancellationToken ct = default)
        {
            var cloudCaseDescription = file.SynchedAt == null ? "SynchedAt is null. Base version will be created" : "SynchedAt is not null. Delta version will be created";
            Logger.LogInformation("Version create requested. File Cloud Id: {cloudId}, File Name: {name}, Case: {caseDescription}", file.CloudId, file.Name, cloudCaseDescription);
            if (file.SynchedAt == null)
            {
                var createBaseVersion = await CreateBaseVersionAsync(file, ct);
                Logger.LogInformation("Base created. File Cloud Id: {cloudId}, File Name: {name}, Case: SynchedAt is null", file.CloudId, file.Name);
                return createBaseVersion;
            }
            return await CreateDeltaVersionAsync(file, ct);
        }

        /// <summary>
        /// Builds a full version. It copies the file to the version path unless the file is DB- or
        /// PST-managed or is already at that path. It replaces the file's old signature with a new
        /// uniquely named one, then fills in lengths and the content hash. For PST files the open
        /// stream is handed to the caller through the VersionInfo rather than closed.
        /// </summary>
        private async Task<VersionInfo> CreateBaseVersionAsync(Interoperability.Domains.DataAccess.Model.File file, CancellationToken ct)
        {
            var version = Context.ObjectFactory.CreateVersionObject(file, VersionType.Full);
            // DB- and PST-managed files are not copied here, so no local copy is made for them.
            var isHttpOutput = file.ManagedType is ManagedFileSystemEntryType.DbManaged or ManagedFileSystemEntryType.PstManaged;

            if (!isHttpOutput && !_filesystemEntryPathComparer.Equals(file.Path, version.VersionPath))
            {
                await CopyFileAsync(file, version.VersionPath, ct);
            }

            // The old signature is named by SignatureId, or by Id when that is null. Failing to
            // delete it only logs a warning, so a locked stale signature never blocks a new base.
            var existingSignaturePath = Path.Join(_sigDir, $"{file.SignatureId ?? file.Id.ToString()}.sig");
            if (File.Exists(existingSignaturePath))
            {
                try
                {
                    File.Delete(existingSignaturePath);
                }
                catch (Exception e)
                {
                    Logger.LogWarning("Unable to delete old signature file: '{existingSignaturePath}'. Reason: {exceptionMessage}", existingSignaturePath, e.Message);
                }
            }

            var versionUid = Guid.NewGuid().ToString().Trim('{', '}');
            // Combining a new GUID with the file id gives each version its own signature file, so
            // a later version cannot overwrite an earlier one.
            version.SignaturePath = Path.Join(_sigDir, $"{versionUid}_{file.Id}.sig");
            
            // PST files were not copied, so their hashed stream reads the source path directly.
            // Every other type reads whatever sits at the version path.
            var fileStream = file.ManagedType == ManagedFileSystemEntryType.PstManaged
                ? _streamFactory.CreateHashedStream(file.Path, FileStreamType.OpenRead, false)
                : _streamFactory.CreateHashedStream(version.VersionPath, FileStreamType.OpenRead, false);
            
            // Debug: Log which access method was used for Base version PST/OST files
            if (file.ManagedType is ManagedFileSystemEntryType.PstManaged)
            {
                // The branches below only log how the PST stream was opened: through an identified
                // stream, a plain FileStream, a null instance, or another stream type.
                if ((fileStream as HashedStream)?.Inner is IdentifiedStream identifiedInner)
                {
                    Logger.LogDebug("Base version creation accessed the file '{file}' using path: {fileStreamPath}", file, identifiedInner.Id);
                }
                else if ((fileStream as HashedStream)?.Inner is FileStream fileStreamInner)
                {
                    Logger.LogDebug("Base version creation accessed the file '{file}' using direct access path: {fileStreamPath}", file, fileStreamInner.Name);
                }
                else if (fileStream == null)
                {
                    Logger.LogDebug("Base version creation didn't access the file '{file}'. Instance was null", file);
                }
                else
                {
                    Logger.LogDebug("Base version creation accessed the file '{file}' directly", file);
                }
            }

            try
            {
                await using var signatureStream = _streamFactory.CreateFileStream(version.SignaturePath, FileStreamType.CreateWrite, true);
                
                // Creating the signature reads the whole stream, so the stream's length and
                // running hash are complete afterwards.
                await _binaryDiff.CreateSignatureAsync(fileStream, signatureStream, ct);
                
                version.VersionLength = fileStream.Length;
                version.RealLength = fileStream.Length;
                // The timestamp comes from the path the stream actually opened (its Id), falling
                // back to file.Path when Id is null.
                var incomingHashDate = new FileInfo(fileStream.Id ?? file.Path).GetLastWriteTime();
                // If the file has not been written since the last hash, the cached hash is reused.
                // Otherwise the stream's hash becomes the version hash and is cached on the file
                // together with the new date.
                if (incomingHashDate == file.CurrentHashDate)
                {
                    version.VersionHash = file.CurrentHash;
                }
                else
                {
                    version.VersionHash = Conversion.ToString(fileStream.Hash);
                    file.CurrentHash = version.VersionHash;
                    file.CurrentHashDate = incomingHashDate;
                }
                return version;
            }
            catch (Exception)
            {
                // On any failure the partial signature is removed and the stream is closed before
                // the exception is rethrown.
                if (File.Exists(version.SignaturePath))
                {
                    File.Delete(version.SignaturePath);
                }
                fileStream?.Close();
                fileStream?.Dispose();
                throw;
            }
            finally
            {
                // On the PST path the stream stays open and moves into the VersionInfo, pointing
                // VersionPath at the stream's Id, so whoever consumes the version takes over
                // disposing it. For other types the stream is closed here.
                if(file.ManagedType == ManagedFileSystemEntryType.PstManaged && fileStream != null)
                {
                    version.VersionPath = fileStream.Id;
                    version.VersionStream = fileStream.Inner ?? fileStream;
                    version.ContentType = VersionContentType.Content;
                }
                else 
                {
                    fileStream?.Close();
                    fileStream?.Dispose();
                }
            }
        }

        /// <summary>
        /// Any ZstdException escaping shift creation is reported as a download activity error with
        /// code 40346 and the compressor's message.
        /// </summary>
        private async Task<VersionInfo> CreateDeltaVersionAsync(Interoperability.Domains.DataAccess.Model.File file, CancellationToken ct)
        {
            try
            {
                return await CreateShiftDeltaVersionAsync(file, ct);
            }
            
            catch (ZstdException e)
            {
                throw Context.MessageFactory.CreateActivityException(
                    this,
                    ActivityOrigin.Client,
                    ActivityDomain.File,
                    ActivityCharacteristics.Download,
                    ActivityExceptionType.Errorneous,
                     40346,
                    "",
                    "Signature file validation failed! Compressed file format is corrupt: " + e.Message,
                    e);
            }
            
        }

        /// <summary>
        /// Builds a shift delta of the current file against the latest cloud base signature. The
        /// steps are: force-download the signature, optionally verify its hash, diff into the
        /// version path, and check the delta size. Then a new signature of the current file is
        /// written and the downloaded base signature is deleted. Three cases return a base version
        /// instead: the signature is not downloadable, the hash does not match, or the delta is too
        /// large.
        /// </summary>
        private async Task<VersionInfo> CreateShiftDeltaVersionAsync(Interoperability.Domains.DataAccess.Model.File file, CancellationToken ct)
        {
            Logger.LogInformation("Initiating the shift-version creation for the file: {file}", file);
            var version = Context.ObjectFactory.CreateVersionObject(file, VersionType.Shift);
            // The downloaded base signature has a ".base.sig" suffix, which keeps it apart from
            // the per-version signatures in the same folder.
            var baseSignatureFileName = $"{file.SignatureId ?? file.Id.ToString()}.base.sig";
            
            var baseSignaturePath = Path.Join(_sigDir, baseSignatureFileName);
            
            try
            {
                Logger.LogInformation("Ensuring the signature file before shift-version creation for the file: {file}", file);
                // downloadAnyway is true, so a base signature already on disk is always replaced
                // by a fresh download.
                await EnsureSignatureAsync(
                    file,
                    baseSignaturePath,
                    VersionType.Shift,
                    true,
                    ct
                );
            }
            catch (ZstdException e)
            {
                throw Context.MessageFactory.CreateActivityException(
                    this,
                    ActivityOrigin.Client,
                    ActivityDomain.File,
                    ActivityCharacteristics.Download,
                    ActivityExceptionType.Errorneous,
                     -40346,
                    "",
                    "Signature file validation failed! Compressed file format is corrupt: " + e.Message,
                    e);
            }
            catch (ActivityException ex) when (ex.ErrorCode == 40348)
            {
                Logger.LogWarning(ex, "Base signature for the shift version of '{file}' is not downloadable (40348 — last cloud version is stranded). Creating a fresh base version to supersede it.", file);
                return await CreateBaseVersionAsync(file, ct);
            }
            
            Logger.LogInformation("Verifying the signature file hash before shift-version creation for the file: {file}", file);
            // The check runs only when a last base signature hash is known. A null computed hash
            // also skips it, so only a definite mismatch forces a base.
            if (!string.IsNullOrWhiteSpace(file.LastBaseSignatureHash))
            {
                var signatureFileHash = FileSystem.CalculateFileHash(baseSignaturePath);

                if (signatureFileHash != null && signatureFileHash != file.LastBaseSignatureHash)
                {
                    Logger.LogError($"Creating a new base version instead of a shift as signature file hash doesn't match known last base/shift signature hash! File: {file}, Known hash: {file.LastBaseSignatureHash}, Current hash: {signatureFileHash}");
                    return await CreateBaseVersionAsync(file, ct);
                }
            }

            try
            {
                Logger.LogInformation("Creating file streams of shift-version creation for the file: {file}", file);
                // The delta is written straight to the version path, read against the downloaded
                // signature and the live file.
                await using var deltaStream = _streamFactory.CreateFileStream(version.VersionPath, FileStreamType.CreateWrite, true);
                await using var baseSignatureStream = _streamFactory.CreateFileStream(baseSignaturePath, FileStreamType.OpenRead, false);
                await using var fileStream = _streamFactory.CreateFileStream(file.Path, FileStreamType.OpenRead, false);
                
                // Debug: Log which access method was used for PST/OST files
                if (file.ManagedType == ManagedFileSystemEntryType.PstManaged)
                {
                    if(fileStream is IdentifiedStream identifiedFileStream)
                    {
                        Logger.LogDebug("Shift version creation accessed the file '{file}' using path: {fileStreamPath}", file, identifiedFileStream.Id);
                    }
                    else if (fileStream is FileStream fileFileStream)
                    {
                      Logger.LogDebug("Shift version creation accessed the file '{file}' using direct access path: {fileStreamPath}", file, fileFileStream.Name);
                    }
                    else if (fileStream == null)
                    {
                        Logger.LogDebug("Shift version creation didn't access the file '{file}'. Instance was null", file);
                    }
                    else
                    {
                        Logger.LogDebug("Shift version creation accessed the file '{file}' directly", file);
                    }
                }
                
                // RealLength is the size of the current file, which CheckDeltaSize compares
                // against the delta's size.
                version.RealLength = fileStream.Length;

                Logger.LogInformation("Starting shift-version creation for the file: {file}", file);
                await _binaryDiff.CreateDiffAsync(file, VersionType.Shift, fileStream, baseSignatureStream, deltaStream, ct); 
                
                if(file.ManagedType == ManagedFileSystemEntryType.PstManaged)
                {
                    if(fileStream is IdentifiedStream identifiedFileStream)
                    {
                        Logger.LogDebug("Shift version creation released the file '{file}' using path: {fileStreamPath}", file, identifiedFileStream.Id);
                    }
                    else if (fileStream is FileStream fileFileStream)
                    {
                      Logger.LogDebug("Shift version creation released the file '{file}' using direct access path: {fileStreamPath}", file, fileFileStream.Name);
                    }
                    else if (fileStream == null)
                    {
                        Logger.LogDebug("Shift version creation didn't release the file '{file}'. Instance already was null", file);
                    }
                    else
                    {
                        Logger.LogDebug("Shift version creation released the file '{file}' directly", file);
                    } 
                }
                
            }
            catch (CorruptFileFormatException e)
            {
                Logger.LogWarning("Deleting signature due to corrupt file format exception and retrying... Base signature Path: {baseSignaturePath} \nException:{corruptSignatureException}", baseSignaturePath, e);
                File.Delete(baseSignaturePath);
                throw Context.MessageFactory.CreateActivityException(
                    this,
                    ActivityOrigin.Client,
                    ActivityDomain.File,
                    ActivityCharacteristics.Download,
                    ActivityExceptionType.Errorneous,
                    -40346,
                    "",
                    "Downloaded signature file is corrupt!",
                    e);
            }
            
            Logger.LogInformation("Shift version creation completed. Checking for any possible version type switching needs.. File: {file}", file);
            // The streams from the try block are already disposed at this point, so the delta file
            // can be deleted. If the delta is too large relative to the file, it is discarded and
            // a base version replaces it.
            if (CheckDeltaSize(file, version.RealLength, version.VersionPath, VersionType.Shift) == CheckDeltaResult.Base)
            {
                File.Delete(version.VersionPath);
                return await CreateBaseVersionAsync(file, ct);

            }
            
            Logger.LogInformation("Creating signature for new shift version of the file: {file}", file);
            // The new signature is computed from the current file, not the delta, under a fresh
            // GUID-plus-id name just like a base version's signature.
            var versionUid = Guid.NewGuid().ToString().Trim('{', '}');
            version.SignaturePath = Path.Join(_sigDir, $"{versionUid}_{file.Id}.sig");
            await using var signatureStream = _streamFactory.CreateFileStream(version.SignaturePath, FileStreamType.CreateWrite, true);
            
            // Reading through a hashed stream lets the same pass that writes the signature also
            // yield the content hash used below.
            await using var shiftBase = _streamFactory.CreateHashedStream(file.Path, FileStreamType.OpenRead, false);

            await _binaryDiff.CreateSignatureAsync(shiftBase, signatureStream, ct);
            
            // Logging only; the check of shiftBase for null sits inside a branch that already
            // requires it to be non-null.
            if(file.ManagedType == ManagedFileSystemEntryType.PstManaged && shiftBase != null)
            {
                if(shiftBase.Inner is IdentifiedStream identifiedFileStream)
                {
                    Logger.LogDebug("Shift version signature creation accessed the file '{file}' using path: {fileStreamPath}", file, identifiedFileStream.Id);
                }
                else if (shiftBase.Inner is FileStream fileFileStream)
                {
                    Logger.LogDebug("Shift version signature creation accessed the file '{file}' using direct access path: {fileStreamPath}", file, fileFileStream.Name);
                }
                else if (shiftBase == null)
                {
                    Logger.LogDebug("Shift version signature creation didn't access the file '{file}'. Instance was null", file);
                }
                else
                {
                    Logger.LogDebug("Shift version signature creation accessed the file '{file}' directly", file);
                }
            }
            // Same hash caching as the base path: an unchanged last-write time keeps the cached
            // hash, otherwise the file's cached hash and date are refreshed.
            var incomingHashDate = new FileInfo(shiftBase.Id ?? file.Path).GetLastWriteTime();
                if (incomingHashDate == file.CurrentHashDate)
                {
                    version.VersionHash = file.CurrentHash;
                }
                else
                {
                    version.VersionHash = Conversion.ToString(shiftBase.Hash);
                    file.CurrentHash = version.VersionHash;
                    file.CurrentHashDate = incomingHashDate;
                }
                
            // VersionLength is the delta's size on disk, while RealLength stays the full file size
            // recorded earlier.
            version.VersionLength = new FileInfo(version.VersionPath).Length;
            // Only the temporary downloaded base signature is removed. The new signature at
            // version.SignaturePath is kept.
            File.Delete(baseSignaturePath);
            Logger.LogInformation("Overall shift-version creation completed for the file: {file}", file);
            
            if(file.ManagedType == ManagedFileSystemEntryType.PstManaged && shiftBase != null)
            {
                if(shiftBase.Inner is IdentifiedStream identifiedFileStream)
                {
                    Logger.LogDebug("Shift version signature creation released the file '{file}' using path: {fileStreamPath}", file, identifiedFileStream.Id);
                }
                else if (shiftBase.Inner is FileStream fileFileStream)
                {
                    Logger.LogDebug("Shift version signature creation released the file '{file}' using direct access path: {fileStreamPath}", file, fileFileStream.Name);
                }
                else if (shiftBase == null)
                {
                    Logger.LogDebug("Shift version signature creation didn't release the file '{file}'. Instance already was null", file);
                }
                else
                {
                    Logger.LogDebug("Shift version signature creation released the file '{file}' directly", file);
                }
            }
            return version;
        }

        /// <summary>
        /// Downloads the cloud signature to signaturePath when forced or when no file is there. It
        /// looks up the file's cloud versions to choose a version number, asks the type-specific
        /// client for a download operation, and runs it through the download service. Failed
        /// downloads are retried recursively; a missing operation raises error 40348.
        /// </summary>
        private async Task EnsureSignatureAsync(
            Interoperability.Domains.DataAccess.Model.File file,
            string signaturePath,
            VersionType versionTypeNeedsSignature,
            bool downloadAnyway,
            CancellationToken ct,
            int retryNumber = 0)
        {
            if (downloadAnyway || !File.Exists(signaturePath))
            {
                // The request is built first so the operation id obtained later can be stored in
                // its data.
                var req = Context.MessageFactory.CreateServiceRequest(
                    this,
                    _downloadService.Context.ObjectFactory.CreateDownloadRequest(
                        signaturePath,
                        file,
                        DownloadType.Signature,
                        0,
                        ct));

                Logger.LogInformation("Reading cloud definitions due signature download for file: {file}", file);
                // A null CloudId is sent as -1. Types other than Db, PST and Raw throw
                // NotImplementedException.
                var cloudInfo = file.ManagedType switch
                {
                    ManagedFileSystemEntryType.DbManaged => await _dbFileApiClient.GetSqlFileAsync(file.CloudId ?? -1),
                    ManagedFileSystemEntryType.PstManaged => await _pstFileApiClient.GetPstFileAsync(file.CloudId ?? -1),
                    ManagedFileSystemEntryType.Raw => await _fileApiClient.GetFileAsync(file, file.CloudId ?? -1),
                    _ => throw new NotImplementedException("Unexpected ManagedType")
                };

                // An empty list yields -1. For example, bases numbered 1 and 4 give 4, and no
                // shifts give -1.
                var baseVersionNumber = cloudInfo.Bases.Any() ? cloudInfo.Bases.Max(x => x.VersionNumber) : -1;
                var shiftVersionNumber = cloudInfo.Shifts.Any() ? cloudInfo.Shifts.Max(x => x.VersionNumber) : -1;

                // A shift diff needs the newest base signature, while other types take the newest
                // of either list. With bases {1, 4} and shifts {5, 6}, Shift uses 4 and anything
                // else uses 6.
                var lastSignatureVersionNumber = versionTypeNeedsSignature == VersionType.Shift ? 
                    baseVersionNumber : 
                    Math.Max(baseVersionNumber, shiftVersionNumber);

                Logger.LogInformation("Creating download operation for signature download for file: {file}", file);
                // Raw files always request the newest base number; only the Db and PST clients use
                // lastSignatureVersionNumber.
                var versionUploadResponse = file.ManagedType switch
                {
                    ManagedFileSystemEntryType.DbManaged => await _dbFileApiClient.DownloadFileSignatureAsync(file.CloudId ?? -1, lastSignatureVersionNumber),
                    ManagedFileSystemEntryType.PstManaged => await _pstFileApiClient.DownloadPstFileSignatureAsync(file.CloudId ?? -1, lastSignatureVersionNumber),
                    ManagedFileSystemEntryType.Raw => await _fileApiClient.DownloadFileSignatureAsync(file.CloudId ?? -1, baseVersionNumber),
                    _ => throw new NotImplementedException("Unexpected ManagedType")
                };

                // A null response or a blank operation id means nothing can be downloaded. The
                // 40348 error code lets CreateShiftDeltaVersionAsync fall back to a base version.
                if (versionUploadResponse is null || string.IsNullOrWhiteSpace(versionUploadResponse.OperationId))
                {
                    throw Context.MessageFactory.CreateActivityException(
                        this,
                        ActivityOrigin.Client,
                        ActivityDomain.File,
                        ActivityCharacteristics.Download,
                        ActivityExceptionType.Errorneous,
                        40348,
                        "",
                        $"Signature download could not be initiated for file: {file.Path} (last version is not downloadable).");
                }

                req.Data.OperationId = versionUploadResponse.OperationId;

                Logger.LogInformation("Calling signature download for file: {file}", file);
                var response = await _downloadService.DownloadFileAsync(req);
                // A failed download is retried by calling this method again, which also repeats
                // the cloud lookup. retryNumber runs from 0 to 3, so there are up to four
                // attempts, and the fourth failure throws the response's exception or a generated
                // one.
                if (!response.Data || !response.IsSuccessful)
                {
                    var ex = response.Exception ?? new Exception($"Download {(versionTypeNeedsSignature == VersionType.Shift ? "base " : string.Empty)}signature failed for file: {file.Path}, last signature version number: {lastSignatureVersionNumber}");
                    if (retryNumber >= 3) throw ex;
                    Logger.LogError(ex, "Signature download failed!");
                    await EnsureSignatureAsync(file, signaturePath, versionTypeNeedsSignature, downloadAnyway, ct, retryNumber+1);
                }
            }
        }
        
        /// <summary>
        /// Compares a delta's size with the size of the file it describes. It returns Base when the
        /// delta is too large to be worth keeping, Shift when a DB or PST delta of a non-shift type
        /// should become a shift, and Ok otherwise.
        /// </summary>
        private CheckDeltaResult CheckDeltaSize(Interoperability.Domains.DataAccess.Model.File file, long fileLength, string deltaPath, VersionType createdVersionType)
        {
            var deltaFileInfo = new FileInfo(deltaPath);
            // Ratio of delta bytes to file bytes. For example, a 60 MB delta of a 100 MB file
            // gives 0.6; a zero file length gives an infinite or NaN ratio.
            var deltaRatio = deltaFileInfo.Length / (double) fileLength;
            // Both limits must be exceeded. If RebaseThreshold were 0.5 and AlwaysBaseLength below
            // 100 MB, the 0.6 example above would return Base, while the same ratio on a file
            // under AlwaysBaseLength would not.
            if (deltaRatio > _octoDiffConfig.RebaseThreshold && fileLength > _octoDiffConfig.AlwaysBaseLength)
            {
                Logger.LogInformation("A base version should be created instead. File Cloud Id: {fileCloudId}, File Name: {fileName}, File Size: {fileInfoLength}, Delta Size: {deltaInfoLength}, Case: Delta file size is greater than {_octoDiffConfigRebaseThreshold} and base file larger than {_octoDiffConfigAlwaysBaseLength} byte.",
                    file.CloudId, file.Name, fileLength, deltaFileInfo.Length, _octoDiffConfig.RebaseThreshold, _octoDiffConfig.AlwaysBaseLength);
                return CheckDeltaResult.Base;
            }

            // The pattern applies only to ManagedType; the version-type test is a separate
            // operand. Shift calls from this class never enter this block.
            if (file.ManagedType is ManagedFileSystemEntryType.PstManaged or ManagedFileSystemEntryType.DbManaged && createdVersionType != VersionType.Shift)
            {
                // Files above MinShiftLengthForBigData are judged only by the delta's absolute
                // size. Smaller files must exceed MinShiftLength and have either a ratio above
                // ShiftThreshold or a delta above AlwaysShiftLength.
                if (fileLength > _octoDiffConfig.MinShiftLengthForBigData
                    ? deltaFileInfo.Length > _octoDiffConfig.MinShiftDeltaLengthForBigData
                    : fileLength > _octoDiffConfig.MinShiftLength && (deltaRatio > _octoDiffConfig.ShiftThreshold || deltaFileInfo.Length>_octoDiffConfig.AlwaysShiftLength))
                {
                    // Rebuilds the condition that matched, only to describe it in the log.
                    var caseDescription = fileLength > _octoDiffConfig.MinShiftLengthForBigData && deltaFileInfo.Length>_octoDiffConfig.MinShiftDeltaLengthForBigData ?
                        $"The file size is greater than {_octoDiffConfig.MinShiftLengthForBigData} byte and the delta file size is greater than {_octoDiffConfig.MinShiftDeltaLengthForBigData} byte." 
                        : deltaRatio > _octoDiffConfig.ShiftThreshold ? $"The file size is larger than {_octoDiffConfig.MinShiftLength} byte and delta file size is greater than {_octoDiffConfig.ShiftThreshold}." 
                        : $"The file size is larger than {_octoDiffConfig.MinShiftLength} byte and delta size larger than {_octoDiffConfig.AlwaysShiftLength} byte.";
                    
                    Logger.LogInformation("A shift version should be created instead. File Cloud Id: {fileCloudId}, File Name: {fileName}, File Size: {fileInfoLength}, Delta Size: {deltaInfoLength}, Case: {caseDescription} ",
                        file.CloudId, file.Name, fileLength, deltaFileInfo.Length, caseDescription);
                    
                    return CheckDeltaResult.Shift;
                }
            }
            
            Logger.LogInformation("The created version type seems ok. File: {file}, File Size: {fileInfoLength}, Delta Size: {deltaInfoLength}",
                file, fileLength, deltaFileInfo.Length);
            return CheckDeltaResult.Ok;
        }
        
        /// <summary>
        /// Opens the source file with cancellation-aware locked-file handling and streams it to the destination.
        /// PST files are read through VSS instead.
        /// </summary>
        private async Task CopyFileAsync(Interoperability.Domains.DataAccess.Model.File file, string destination,
            CancellationToken ct = default)
        {
            // Copying a file onto itself would truncate it when the destination is created, so
            // equal paths return early.
            if (_filesystemEntryPathComparer.Equals(file.Path, destination)) return;

            Stream? source;
            if (file.ManagedType == ManagedFileSystemEntryType.PstManaged)
            {
                // The VSS stream is copied with CopyToAsync alone, never querying its length or
                // position.
                source = _vSSHelper.OpenFile(file.Path);
                await using var vssSource = source;
                await using var pstWriter = new FileStream(destination, FileMode.Create, FileAccess.Write);
                // Don't try to work with stream sizes, position etc.
                await vssSource.CopyToAsync(pstWriter, ct);
                pstWriter.Close();
                vssSource.Close();
                return;
            }

            // When live sync is supported, other writers may keep the file open. The open waits on
            // locks, falls back to a snapshot, and honours the token.
            source = file.TryOpen(options =>
            {
                options.FileAccess = FileAccess.Read;
                options.FileShare = file.DoesSupportLiveSync() ? FileShare.ReadWrite : FileShare.Read;
                options.WaitIfLocked = true;
                options.UseASnapshotIfFails = true;
                options.CancellationToken = ct;
            });
            await using var fileSource = source;
            
            await using var writer = new FileStream(destination, FileMode.Create);
            // Copies in 64 KiB chunks, reading synchronously and writing asynchronously with
            // cancellation, until a read returns 0.
            var buffer = new byte[65536];
            int read;
            
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                await writer.WriteAsync(buffer, 0, read, ct);

            // Resets the copy's attributes so it carries no flags such as read-only or hidden.
            File.SetAttributes(destination, FileAttributes.Normal);
        }

		/// <summary>
		/// Rebuilds a file by applying the delta to the base. The delta and base are opened first,
		/// so if either is missing the exception is thrown before the destination is created or
		/// truncated. The destination is overwritten if it already exists.
		/// </summary>
		public async Task CreateFileFromDeltaAsync(string basePath, string deltaPath, string destination)
		{
            await using var delta = new FileStream(deltaPath, FileMode.Open, FileAccess.Read);
			await using var baseFile = new FileStream(basePath, FileMode.Open, FileAccess.Read);
            await using var destFile = new FileStream(destination, FileMode.Create, FileAccess.ReadWrite);
            await _binaryDiff.CreateFileFromDiffAsync(baseFile, delta, destFile);
            
            delta.Close();
            baseFile.Close();
            destFile.Close();
		}
    }
}
