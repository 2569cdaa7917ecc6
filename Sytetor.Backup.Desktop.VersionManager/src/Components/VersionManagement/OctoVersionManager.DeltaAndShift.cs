/*
 * Creates backup versions of a file: a full base copy with a fresh signature when the file has
 * never been synchronized, otherwise a binary delta against the latest signature. CheckDeltaSize,
 * using thresholds from OctoDiffConfig, may replace that delta with a base or a shift version.
 * Signatures are kept in a Signatures folder under the workspace; when one is needed and not
 * present, EnsureSignatureAsync looks up the file's cloud record through the API client that
 * matches its managed type and fetches the signature through the download service. Base and shift
 * versions write a new, uniquely named signature and put its path on the returned VersionInfo;
 * kept deltas set that path to null. The File's CurrentHash and CurrentHashDate act as a hash
 * cache that is reused while the file's last-write time is unchanged.
 */
using Autofac;
using AutoMapper;
using AutoMapper.Internal.Mappers;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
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
using System;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using ZstdNet;

namespace Sytetor.Backup.Desktop.VersionManager.Components.VersionManagement;

public class OctoVersionManager : ComponentBase<IVersionManagementContext>, IVersionManager
{
    private readonly IBinaryDiff _binaryDiff;
    private readonly IStreamFactory _streamFactory;
    private readonly OctoDiffConfig _octoDiffConfig;
    /// <summary>
    /// Folder for three kinds of signature: "&lt;SignatureId or Id&gt;.sig" for the latest base or
    /// shift, "&lt;SignatureId or Id&gt;.base.sig" for the last base used by shifts, and
    /// "&lt;guid&gt;_&lt;Id&gt;.sig" for signatures generated here.
    /// </summary>
    private readonly string _sigDir;
    /// <summary>
    /// Decides whether the source path and the version path name the same file, in which case no
    /// copy is made.
    /// </summary>
    private readonly FilesystemEntryPathComparer _filesystemEntryPathComparer = new FilesystemEntryPathComparer();
    private readonly IVSSHelper _vSSHelper;
    private readonly IDatabaseBackupFileApiClient _dbFileApiClient;
    private readonly IFileDownloadService _downloadService;
    private readonly IPstFileApiClient _pstFileApiClient;
    private readonly IFileApiClient _fileApiClient;

    public OctoVersionManager(IBinaryDiff binaryDiff, ILifetimeScope lifetimeScope, IStreamFactory streamFactory, OctoDiffConfig octoDiffConfig, IVSSHelper vSSHelper, IDatabaseBackupFileApiClient dbFileApiClient, IFileDownloadService downloadService, IPstFileApiClient pstFileApiClient, IFileApiClient fileApiClient) : base(lifetimeScope)
    {
        _binaryDiff = binaryDiff;
        _streamFactory = streamFactory;
        _octoDiffConfig = octoDiffConfig;
        _sigDir = Path.Join(IRuntimeInfo.WorkspacePathS, "Signatures");
        _vSSHelper = vSSHelper;
        _dbFileApiClient = dbFileApiClient;
        _downloadService = downloadService;
        _pstFileApiClient = pstFileApiClient;
        _fileApiClient = fileApiClient;
    }

    /// <summary>
    /// Returns the VersionInfo of the version actually produced, which can be a base or a shift
    /// even when a delta was chosen first. It may also update file.CurrentHash and
    /// file.CurrentHashDate.
    /// </summary>
    public async Task<VersionInfo> CreateVersionAsync(Interoperability.Domains.DataAccess.Model.File file, CancellationToken ct = default)
    {
        var caseDescription = !file.SynchedAt.HasValue
            ? $"SynchedAt is null. Base version will be created"
            : $"SynchedAt is not null. Delta version will be created";
        Logger.LogInformation($"Version create requested. File Cloud Id: {{cloudId}}, File Name: {{name}}, Case: {{caseDescription}}", file.CloudId, file.Name, caseDescription);

        VersionInfo created;
        // A null SynchedAt means the file has no uploaded version yet, so no signature can exist
        // to diff against.
        if (!file.SynchedAt.HasValue)
        {
            created = await CreateBaseVersionAsync(file, ct);
            Logger.LogInformation($"Base created. File Cloud Id: {{cloudId}}, File Name: {{name}}, Case: SynchedAt is null", file.CloudId, file.Name);
        }
        else
        {
            created = await CreateDeltaVersionAsync(file, ct);
        }
        return created;
    }

    /// <summary>
    /// Copies the file to the version path when needed, removes the old stable-named signature,
    /// then builds a new signature from the version copy while hashing it. Any signature left
    /// half-written is deleted before the exception is rethrown.
    /// </summary>
    private async Task<VersionInfo> CreateBaseVersionAsync(
        Interoperability.Domains.DataAccess.Model.File file, CancellationToken ct)
    {
        var versionInfo = Context.ObjectFactory.CreateVersionObject(file, VersionType.Base);
        // DatabaseBackup files, and files whose version path is the file itself, are not copied.
        // The signature and hash below are then read from VersionPath as it already stands.
        if (file.ManagedType != Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.DatabaseBackup &&
            !_filesystemEntryPathComparer.Equals(file.Path, versionInfo.VersionPath))
        {
            await CopyFileAsync(file, versionInfo.VersionPath, ct);
        }

        // With SignatureId null and Id 42 this is "Signatures/42.sig". Removing it means the next
        // delta cannot be computed against an old local signature: once the file is gone,
        // EnsureSignatureAsync fetches the current one. If the delete fails, this is only logged.
        var sigSourcePath = Path.Join(_sigDir, (file.SignatureId ?? file.Id.ToString()) + ".sig");
        if (File.Exists(sigSourcePath))
        {
            try
            {
                File.Delete(sigSourcePath);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Unable to delete old signature file: '{existingSignaturePath}'. Reason: {exceptionMessage}", sigSourcePath, ex.Message);
                // ignored
            }
        }

        string uniqFileID = Guid.NewGuid().ToString().Trim('{', '}');
        // A GUID plus the Id (for example "<guid>_42.sig") keeps the new signature from
        // overwriting the stable "42.sig" or another generated signature.
        versionInfo.SignaturePath = Path.Join(_sigDir, $"{uniqFileID}_{file.Id}.sig");
        try
        {
            await using var signatureStream = _streamFactory.CreateFileStream(versionInfo.SignaturePath,
                FileStreamType.CreateWrite, true);

            await using var fileStream = _streamFactory.CreateHashedStream(versionInfo.VersionPath,
                FileStreamType.OpenRead, false);

            // The signature pass reads the whole version file through the hashed stream, so the
            // Length and Hash read below depend on it having finished.
            await _binaryDiff.CreateSignatureAsync(fileStream, signatureStream, ct);

            // For a base, the stored bytes are the full file, so the version length and the real
            // length are the same.
            versionInfo.VersionLength = fileStream.Length;
            versionInfo.RealLength = fileStream.Length;
            // The date comes from file.Path, while a fresh hash comes from VersionPath. If the
            // last-write time still equals CurrentHashDate, the cached CurrentHash is reused and
            // the stream hash is ignored.
            DateTime currentDate = new FileInfo(file.Path).GetLastWriteTime();
            if (currentDate == file.CurrentHashDate)
            {
                versionInfo.VersionHash = file.CurrentHash;
            }
            else
            {
                versionInfo.VersionHash = Conversion.ToString(fileStream.Hash);
                file.CurrentHash = versionInfo.VersionHash;
                file.CurrentHashDate = currentDate;
            }

            return versionInfo;
        }
        catch (Exception)
        {
            // Delete any partially-created signature files first since it might cause the next backup to fail
            if (File.Exists(versionInfo.SignaturePath))
                File.Delete(versionInfo.SignaturePath);

            // A bare throw keeps the original exception and its stack trace after the cleanup.
            throw;
        }
    }

    /// <summary>
    /// Makes sure the stable signature exists, checks it against the recorded SignatureHash, diffs
    /// the current file against it into VersionPath, then lets CheckDeltaSize keep the delta or
    /// switch to a base or a shift version.
    /// </summary>
    private async Task<VersionInfo> CreateDeltaVersionAsync(
        Interoperability.Domains.DataAccess.Model.File file, CancellationToken ct)
    {
        var createdVersionType = VersionType.Delta;

        // The signature file will not always exist due to the deletion of generated orphan sigs 
        // signatures and shifts created. This file will now be the only base signature +
        // rebase/delta/shift signatures for all versions.
        string sigSourcePath = Path.Join(_sigDir, (file.SignatureId ?? file.Id.ToString()) + ".sig");

        var versionInfo = Context.ObjectFactory.CreateVersionObject(file, createdVersionType);
        try
        {
            // With downloadAnyway false, an existing local signature is used as it is and nothing
            // is downloaded.
            await EnsureSignatureAsync(file, sigSourcePath, createdVersionType, false, ct);
        }
        catch (ZstdException zstdException)
        {
            // Zstd failures while the signature is read or downloaded are turned into an activity
            // exception with code -40346 that wraps the original.
            throw Context.MessageFactory.CreateActivityException(this,
                default(Interoperability.Base.Audit.ActivityOrigin),
                Interoperability.Base.Audit.ActivityDomain.Core,
                Interoperability.Base.Audit.ActivityCharacteristics.Execute,
                Interoperability.Base.Audit.ActivityExceptionType.Owned,
                -40346L, "", "Signature file validation failed! Compressed file format is corrupt: " + zstdException.Message, zstdException);
        }
        catch (Interoperability.Base.ExceptionHandling.ActivityException ex) when (ex.ErrorCode == 40348)
        {
            // Code 40348 means no download operation could be obtained for the signature, so a
            // base version is built, and the Delta VersionInfo created above is not returned.
            Logger.LogWarning(ex, "Signature for the delta version of '{file}' is not downloadable (40348 — last cloud version is stranded). Creating a fresh base version to supersede it.", file);
            return await CreateBaseVersionAsync(file, ct);
        }

        // The check runs only when a SignatureHash is recorded and a hash of the local file can be
        // computed. A different hash means the local signature is not the last recorded base or
        // shift signature, so diffing against it is abandoned for a base.
        if (!String.IsNullOrWhiteSpace(file.SignatureHash) &&
            FileSystemExtensions.CalculateFileHash(sigSourcePath) is { } currentSignatureHash &&
            currentSignatureHash != file.SignatureHash)
        {
            Logger.LogError($"Creating a new base version instead of a delta as signature file hash doesn't match known last base/shift signature hash! File: {file}, Known hash: {file.SignatureHash}, Current hash: {currentSignatureHash}");
            return await CreateBaseVersionAsync(file, ct);
        }

        // collect delta data
        {
            // This block scopes the three await-using streams. Their disposal runs only after a
            // return expression has finished, so the explicit Close calls further down release the
            // files before the Base and Shift branches delete and reopen them.
            await using var deltaStream = _streamFactory.CreateFileStream(versionInfo.VersionPath,
                FileStreamType.CreateWrite, true);

            await using var signatureStream = _streamFactory.CreateFileStream(sigSourcePath,
                FileStreamType.OpenRead, false);

            await using var fileStream = _streamFactory.CreateFileStream(file.Path,
                FileStreamType.OpenRead, false);

            // RealLength is the size of the source file; VersionLength, set later, is the size of
            // the delta.
            versionInfo.RealLength = fileStream.Length;

            try
            {
                await _binaryDiff.CreateDiffAsync(file, createdVersionType, fileStream, signatureStream, deltaStream, ct);
            }
            catch (CorruptFileFormatException corruptSignatureException)
            {
                // The streams are closed first so that the handle on the signature file is
                // released before File.Delete. With the stable signature gone, the next delta
                // attempt downloads a new one through EnsureSignatureAsync.
                Logger.LogWarning("Deleting signature due to corrupt file format exception and retrying... Signature Path: {signaturePath} \nException:{corruptSignatureException}", sigSourcePath, corruptSignatureException);
                fileStream.Close();
                signatureStream.Close();
                deltaStream.Close();
                File.Delete(sigSourcePath);

                throw Context.MessageFactory.CreateActivityException(this,
                    default(Interoperability.Base.Audit.ActivityOrigin),
                    Interoperability.Base.Audit.ActivityDomain.Core,
                    Interoperability.Base.Audit.ActivityCharacteristics.Execute,
                    Interoperability.Base.Audit.ActivityExceptionType.Owned,
                    -40346L, "", "Signature file is corrupt!", corruptSignatureException);
            }

            // The decision is based on the delta file at VersionPath and the current source file
            // size.
            var check = CheckDeltaSize(file, versionInfo.VersionPath, createdVersionType);
            versionInfo.VersionLength = deltaStream.Length;
            // The hash is only worked out when the delta is kept; base and shift versions compute
            // their own hash.
            if (check == CheckDeltaResult.Ok)
            {
                DateTime currentDate = new FileInfo(file.Path).GetLastWriteTime();
                if (currentDate == file.CurrentHashDate)
                {
                    versionInfo.VersionHash = file.CurrentHash;
                }
                else
                {
                    using (var sha256 = SHA256.Create())
                    {
                        // The diff has already read fileStream to its end, so it is rewound before
                        // SHA-256 reads it again. The result then refreshes the hash cache on the
                        // file.
                        fileStream.Seek(0, SeekOrigin.Begin);
                        versionInfo.VersionHash = Conversion.ToString(await sha256.ComputeHashAsync(fileStream, ct));
                        sha256.Clear();
                        file.CurrentHash = versionInfo.VersionHash;
                        file.CurrentHashDate = currentDate;
                    }
                }
            }

            // These Close calls must come before the switch: the Base and Shift branches delete
            // VersionPath and open file.Path again while this block's await-using disposal is
            // still pending.
            fileStream.Close();
            signatureStream.Close();
            deltaStream.Close();

            switch (check)
            {
                // A delta produces no new signature, so the stable ".sig" file stays the reference
                // for the next delta.
                case CheckDeltaResult.Ok:
                    // no need to keep an existing signature file until base/shift version is created
                    versionInfo.SignaturePath = null;
                    return versionInfo;
                // The rejected delta is deleted before the replacement version is built, and the
                // caller receives that replacement's VersionInfo.
                case CheckDeltaResult.Base:
                    File.Delete(versionInfo.VersionPath);
                    return await CreateBaseVersionAsync(file, ct);
                case CheckDeltaResult.Shift:
                    File.Delete(versionInfo.VersionPath);
                    return await CreateShiftDeltaVersionAsync(file, ct);
                default:
                    throw new NotImplementedException("Unexpected option for CheckDeltaSize");
            }
        }

    }

    /// <summary>
    /// Always downloads the last base signature to "&lt;id&gt;.base.sig" and diffs the current file
    /// against it into a shift. A new signature of the current file is then written for later
    /// deltas, and the downloaded base signature is deleted.
    /// </summary>
    private async Task<VersionInfo> CreateShiftDeltaVersionAsync(
        Interoperability.Domains.DataAccess.Model.File file, CancellationToken ct)
    {
        Logger.LogInformation("Initiating the shift-version creation for the file: {file}", file);

        var versionInfo = Context.ObjectFactory.CreateVersionObject(file, VersionType.Shift);

        // A separate ".base.sig" name leaves the stable delta signature "<id>.sig" untouched.
        string baseSignaturePath = Path.Join(_sigDir, (file.SignatureId ?? file.Id.ToString()) + ".base.sig");

        try
        {
            Logger.LogInformation("Ensuring the signature file before shift-version creation for the file: {file}", file);
            // downloadAnyway true replaces any local copy. VersionType.Shift makes
            // EnsureSignatureAsync choose the highest base version number and ignore shifts.
            await EnsureSignatureAsync(file, baseSignaturePath, VersionType.Shift, true, ct);
        }
        catch (ZstdException zstdException)
        {
            throw Context.MessageFactory.CreateActivityException(this,
                default(Interoperability.Base.Audit.ActivityOrigin),
                Interoperability.Base.Audit.ActivityDomain.Core,
                Interoperability.Base.Audit.ActivityCharacteristics.Execute,
                Interoperability.Base.Audit.ActivityExceptionType.Owned,
                -40346L, "", "Signature file validation failed! Compressed file format is corrupt: " + zstdException.Message, zstdException);
        }
        catch (Interoperability.Base.ExceptionHandling.ActivityException ex) when (ex.ErrorCode == 40348)
        {
            Logger.LogWarning(ex, "Base signature for the shift version of '{file}' is not downloadable (40348 — last cloud version is stranded). Creating a fresh base version to supersede it.", file);
            return await CreateBaseVersionAsync(file, ct);
        }

        Logger.LogInformation("Verifying the signature file hash before shift-version creation for the file: {file}", file);
        // The check is skipped when LastBaseSignatureHash is empty or when no hash of the
        // downloaded file can be computed.
        if (!string.IsNullOrWhiteSpace(file.LastBaseSignatureHash))
        {
            // Hash match validation 
            var baseSigHash = FileSystemExtensions.CalculateFileHash(baseSignaturePath);
            if (baseSigHash != null && baseSigHash != file.LastBaseSignatureHash)
            {
                Logger.LogError($"Creating a new base version instead of a shift as signature file hash doesn't match known last base/shift signature hash! File: {file}, Known hash: {file.SignatureHash}, Current hash: {baseSigHash}");
                return await CreateBaseVersionAsync(file, ct);
            }
        }

        try
        {
            Logger.LogInformation("Creating file streams of shift-version creation for the file: {file}", file);
            // The nested await-using blocks close all three streams before CheckDeltaSize reads
            // the delta length from disk.
            await using (var deltaStream = _streamFactory.CreateFileStream(versionInfo.VersionPath,
                FileStreamType.CreateWrite, true))
            await using (var baseSignatureStream = _streamFactory.CreateFileStream(baseSignaturePath,
                FileStreamType.OpenRead, false))
            await using (var fileStream = _streamFactory.CreateFileStream(file.Path,
                FileStreamType.OpenRead, false))
            {
                versionInfo.RealLength = fileStream.Length;

                Logger.LogInformation("Starting shift-version creation for the file: {file}", file);
                await _binaryDiff.CreateDiffAsync(file, VersionType.Shift, fileStream, baseSignatureStream,
                    deltaStream, ct);
            }
        }
        catch (CorruptFileFormatException corruptSignatureException)
        {
            // The corrupt base signature is deleted. Because the shift path always downloads
            // again, the next attempt gets a new copy.
            Logger.LogWarning("Deleting signature due to corrupt file format exception and retrying... Base signature Path: {baseSignaturePath} \nException:{corruptSignatureException}", baseSignaturePath, corruptSignatureException);
            File.Delete(baseSignaturePath);

            throw Context.MessageFactory.CreateActivityException(this,
                default(Interoperability.Base.Audit.ActivityOrigin),
                Interoperability.Base.Audit.ActivityDomain.Core,
                Interoperability.Base.Audit.ActivityCharacteristics.Execute,
                Interoperability.Base.Audit.ActivityExceptionType.Owned,
                -40346L, "", "Downloaded signature file is corrupt!", corruptSignatureException);
        }

        Logger.LogInformation("Shift version creation completed. Checking for any possible version type switching needs.. File: {file}", file);
        // The shift test in CheckDeltaSize requires a created type other than Shift, so here only
        // Ok or Base can come back, and Ok falls through.
        var check = CheckDeltaSize(file, versionInfo.VersionPath, VersionType.Shift);
        switch (check)
        {
            case CheckDeltaResult.Ok:
                break;
            case CheckDeltaResult.Base:
                File.Delete(versionInfo.VersionPath);
                return await CreateBaseVersionAsync(file, ct);
        }

        Logger.LogInformation("Creating signature for new shift version of the file: {file}", file);
        // Following deltas are computed against this new signature of the current file, not
        // against the older base.
        string uniqFileId = Guid.NewGuid().ToString().Trim('{', '}');
        versionInfo.SignaturePath = Path.Join(_sigDir, $"{uniqFileId}_{file.Id}.sig");
        await using var signatureStream =
            _streamFactory.CreateFileStream(versionInfo.SignaturePath, FileStreamType.CreateWrite, true);

        // One read through the hashed stream produces both the new signature and the file hash
        // used below.
        await using var shiftBase = _streamFactory.CreateHashedStream(file.Path, 
            FileStreamType.OpenRead, false);

        await _binaryDiff.CreateSignatureAsync(shiftBase, signatureStream, ct);

        DateTime currentDate = new FileInfo(file.Path).GetLastWriteTime();
        if (currentDate == file.CurrentHashDate)
        {
            versionInfo.VersionHash = file.CurrentHash;
        }
        else
        {
            versionInfo.VersionHash = Conversion.ToString(shiftBase.Hash);
            file.CurrentHash = versionInfo.VersionHash;
            file.CurrentHashDate = currentDate;
        }
        // VersionLength is taken from the shift file already written and closed at VersionPath.
        versionInfo.VersionLength = new FileInfo(versionInfo.VersionPath).Length;

        // base signature is no longer required
        File.Delete(baseSignaturePath);

        // The base signature is deleted only on this success path. Earlier returns and throws can
        // leave it behind, but the next shift downloads over it anyway.
        Logger.LogInformation("Overall shift-version creation completed for the file: {file}", file);
        return versionInfo;
    }

    /// <summary>
    /// Downloads a signature when forced or when none exists locally; an existing file is not
    /// validated here. After a failed download it calls itself with retryNumber + 1 and throws once
    /// retryNumber has reached 3. That allows four attempts in all, with no delay, and each attempt
    /// fetches the cloud record and a new download operation again.
    /// </summary>
    private async Task EnsureSignatureAsync(Interoperability.Domains.DataAccess.Model.File file, 
        string signaturePath, VersionType versionTypeNeedsSignature, bool downloadAnyway, CancellationToken ct, int retryNumber = 0)
    {
        if (downloadAnyway || !File.Exists(signaturePath))
        {
            // The download request is built before the operation id is known; the id is filled in
            // further down.
            var req = Context.MessageFactory.CreateServiceRequest(this, _downloadService.Context.ObjectFactory.CreateDownloadRequest(signaturePath, file, DownloadType.Signature, ct: ct));

            Logger.LogInformation("Reading cloud definitions due signature download for file: {file}", file);
            // Dispatch order: exact DatabaseBackup, then any value that has the EmailBackup flag,
            // then exact MonitoredChild. Any other type throws NotImplementedException. A null
            // CloudId is sent as -1.
            var lastUploadedShiftOrBaseVersion = file.ManagedType switch
            {
                Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.DatabaseBackup =>
                    await _dbFileApiClient.GetSqlFileAsync(file.CloudId ?? -1L),
                _ when file.ManagedType.HasFlag(Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.EmailBackup) =>
                    await _pstFileApiClient.GetPstFileAsync(file.CloudId ?? -1L),
                Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredChild =>
                    await _fileApiClient.GetFileAsync(file, file.CloudId ?? -1L),
                _ => throw new NotImplementedException("Unexpected ManagedType")
            };

            // Example: Bases {1, 4} and Shifts {6} give 4 and 6, so a shift uses 4 and a delta
            // uses Max(4, 6) = 6. An empty list gives -1.
            long lastUploadedBaseVersionNumber = lastUploadedShiftOrBaseVersion.Bases.Any() ? lastUploadedShiftOrBaseVersion.Bases.Max(x => x.VersionNumber) : -1;
            long lastUploadedShiftVersionNumber = lastUploadedShiftOrBaseVersion.Shifts.Any() ? lastUploadedShiftOrBaseVersion.Shifts.Max(x => x.VersionNumber) : -1;
            long lastSignatureVersionNumber = versionTypeNeedsSignature == VersionType.Shift ? 
                lastUploadedBaseVersionNumber : Math.Max(lastUploadedBaseVersionNumber, lastUploadedShiftVersionNumber);

            Logger.LogInformation("Creating download operation for signature download for file: {file}", file);
            // MonitoredChild files always ask for the last base version number, so
            // lastSignatureVersionNumber only affects database and email backups.
            Interoperability.Domains.Communication.Model.ApiContract.File.FileOperationInfo operation = file.ManagedType switch
            {
                Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.DatabaseBackup =>
                    await _dbFileApiClient.DownloadFileSignatureAsync(
                        file.CloudId ?? -1L, 
                        lastSignatureVersionNumber),
                _ when file.ManagedType.HasFlag(Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.EmailBackup) =>
                    await _pstFileApiClient.DownloadPstFileSignatureAsync(
                        file.CloudId ?? -1L, 
                        lastSignatureVersionNumber),
                Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredChild =>
                    await _fileApiClient.DownloadFileSignatureAsync(
                        file.CloudId ?? -1L, 
                        lastUploadedBaseVersionNumber),
                _ => throw new NotImplementedException("Unexpected ManagedType")
            };
            // A missing operation id raises 40348, which CreateShiftDeltaVersionAsync catches to
            // fall back to a base version.
            if (operation is null || string.IsNullOrWhiteSpace(operation.OperationId))
            {
                // Code 40348 is the condition that both version creators catch to fall back to a
                // base version.
                throw Context.MessageFactory.CreateActivityException(this,
                    default(Interoperability.Base.Audit.ActivityOrigin),
                    Interoperability.Base.Audit.ActivityDomain.Core,
                    Interoperability.Base.Audit.ActivityCharacteristics.Execute,
                    Interoperability.Base.Audit.ActivityExceptionType.Errorneous,
                    40348L, "", $"Signature download could not be initiated for file: {file.Path} (last version is not downloadable).");
            }
            req.Data.OperationId = operation.OperationId;

            Logger.LogInformation("Calling signature download for file: {file}", file);
            var res = await _downloadService.DownloadFileAsync(req);
            // A call counts as failed if it reports failure or returns false. The service's own
            // exception is preferred over the generic message.
            if (!res.Data ||
                !res.IsSuccessful)
            {
                var ex = res.Exception ?? new Exception($"Download {(versionTypeNeedsSignature == VersionType.Shift ? "base " : "")}signature failed for file: {file.Path}, last signature version number: {lastSignatureVersionNumber}");
                if (retryNumber >= 3)
                {
                    throw ex;
                }

                Logger.LogError(ex, $"Signature download failed!");
                await EnsureSignatureAsync(file, signaturePath, versionTypeNeedsSignature, downloadAnyway, ct, retryNumber + 1);
            }
        }
    }

    private CheckDeltaResult CheckDeltaSize(Interoperability.Domains.DataAccess.Model.File file, string deltaPath,
        VersionType createdVersionType)
    {
        var baseInfo = new FileInfo(file.Path);
        var deltaInfo = new FileInfo(deltaPath);
        // ratio = delta / file size. For example, a 100 MB file with a 60 MB delta gives 0.6; with
        // a RebaseThreshold of 0.5 and AlwaysBaseLength below 100 MB, the result is Base. A
        // zero-length file gives Infinity or NaN rather than an exception, and the length guards
        // then decide.
        var deltaToRealRatio = (double)deltaInfo.Length / baseInfo.Length;

        // switch to base-version creation
        if (deltaToRealRatio > _octoDiffConfig.RebaseThreshold && 
            baseInfo.Length > _octoDiffConfig.AlwaysBaseLength)
        {
            Logger.LogInformation("A base version should be created instead. File Cloud Id: {fileCloudId}, File Name: {fileName}, File Size: {fileInfoLength}, Delta Size: {deltaInfoLength}, Case: Delta file size is greater than {_octoDiffConfigRebaseThreshold} and base file larger than {_octoDiffConfigAlwaysBaseLength} byte.", file.CloudId, file.Name, baseInfo.Length, deltaInfo.Length, _octoDiffConfig.RebaseThreshold, _octoDiffConfig.AlwaysBaseLength);
            return CheckDeltaResult.Base;
        }

        // Only database and email backups can become shifts; all other files end up either Base or
        // Ok.
        bool isBigFile = file.ManagedType == Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.DatabaseBackup ||
            file.ManagedType.HasFlag(Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.EmailBackup);

        // switch to shift-version creation
        if (isBigFile && createdVersionType != VersionType.Shift)
        {
            // Two tiers: files above MinShiftLengthForBigData shift only on absolute delta size.
            // Smaller files must exceed MinShiftLength and also exceed either the ShiftThreshold
            // ratio or the AlwaysShiftLength delta size.
            if (baseInfo.Length > _octoDiffConfig.MinShiftLengthForBigData
                ? deltaInfo.Length > _octoDiffConfig.MinShiftDeltaLengthForBigData
                : baseInfo.Length > _octoDiffConfig.MinShiftLength && (deltaToRealRatio > _octoDiffConfig.ShiftThreshold || deltaInfo.Length > _octoDiffConfig.AlwaysShiftLength))
            {
                // The case text only feeds the log line and repeats the condition above to name
                // which branch fired.
                string caseDescription =
                    (baseInfo.Length > _octoDiffConfig.MinShiftLengthForBigData && 
                    deltaInfo.Length > _octoDiffConfig.MinShiftDeltaLengthForBigData) ? $"The file size is greater than {_octoDiffConfig.MinShiftLengthForBigData} byte and the delta file size is greater than {_octoDiffConfig.MinShiftDeltaLengthForBigData} byte."
                    : (deltaToRealRatio > _octoDiffConfig.ShiftThreshold ? $"The file size is larger than {_octoDiffConfig.MinShiftLength} byte and delta file size is greater than {_octoDiffConfig.ShiftThreshold}." : $"The file size is larger than {_octoDiffConfig.MinShiftLength} byte and delta size larger than {_octoDiffConfig.AlwaysShiftLength} byte.");
                Logger.LogInformation("A shift version should be created instead. File Cloud Id: {fileCloudId}, File Name: {fileName}, File Size: {fileInfoLength}, Delta Size: {deltaInfoLength}, Case: {caseDescription} ", file.CloudId, file.Name, baseInfo.Length, deltaInfo.Length, caseDescription);
                return CheckDeltaResult.Shift;
            }
        }

        Logger.LogInformation("The created version type seems ok. File: {file}, File Size: {fileInfoLength}, Delta Size: {deltaInfoLength}", file, baseInfo.Length, deltaInfo.Length);
        return CheckDeltaResult.Ok;
    }

    private async Task CopyFileAsync(Interoperability.Domains.DataAccess.Model.File file, string destination, CancellationToken ct = default)
    {
        // This repeats the check made in CreateBaseVersionAsync, so the method does nothing for
        // identical paths whoever calls it.
        if (_filesystemEntryPathComparer.Equals(file.Path, destination))
            return;
        if (file.ManagedType.HasFlag(Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.EmailBackup))
        {
            // Email backups are read through the VSS helper rather than TryOpen, and the method
            // returns right after that copy.
            var sourceVSS = _vSSHelper.OpenFile(file.Path);
            try
            {
                var dest = new FileStream(destination, FileMode.Create, FileAccess.Write);
                try
                {
                    await sourceVSS.CopyToAsync(dest, ct);
                    dest.Close();
                    sourceVSS.Close();
                }
                finally
                {
                    if (dest != null)
                        await dest.DisposeAsync();
                }
            }
            finally
            {
                if (sourceVSS != null)
                    await sourceVSS.DisposeAsync();
            }
            return;
        }
        // The options wait when the file is locked, allow a snapshot as the fallback, and pass the
        // cancellation token through.
        var source = file.TryOpen(o =>
        {
            o.FileAccess = FileAccess.Read;
            // When live sync is supported, ReadWrite sharing lets other processes keep writing to
            // the file while it is being copied.
            o.FileShare = file.DoesSupportLiveSync() ? FileShare.ReadWrite : FileShare.Read;
            o.WaitIfLocked = true;
            o.UseASnapshotIfFails = true;
            o.CancellationToken = ct;
        });

        try
        {
            await using (var fs = new FileStream(destination, FileMode.Create))
            {
                // A 65,536-byte buffer: reads are synchronous and writes are asynchronous, until
                // Read returns 0.
                var buffer = new byte[1 << 16];
                int i;
                while ((i = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    await fs.WriteAsync(buffer, 0, i, ct);
                }
                // Resets the copy's attributes to Normal, clearing any other attribute flags it
                // carries.
                File.SetAttributes(destination, FileAttributes.Normal);
            }
        }
        finally
        {
            if (source != null)
                await source.DisposeAsync();
        }
    }

    /// <summary>
    /// Rebuilds destination from a base file and a delta. It creates or overwrites the destination
    /// and takes no cancellation token.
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
