/*
 * Runs three cloud-side steps for a file record taken from a service request: uploading it,
 * checking that it can be downloaded, and confirming that it is ready as a backup. The upload
 * picks a type-specific upload helper from the record's managed type and then saves the returned
 * cloud id through the file repository. Both checks pick the cloud version with the latest
 * LastUploadDate and query the cloud store service for its integrity. The readiness check retries
 * that query up to a configured number of attempts. Null input and unrecoverable states raise
 * component exceptions built by Context.MessageFactory.
 */
#region Using Directives

using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Communication;
using Sytetor.Backup.Desktop.Interoperability.Base.CompilerServices;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Base.Media;
using Sytetor.Backup.Desktop.Interoperability.Base.Processing.Extension;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Attachment;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.Request.FileSystem;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.DTO.Email;
using Sytetor.Backup.Desktop.Interoperability.Domains.Email.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.Archiver;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.BackupStrategy;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileWatch;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.ModelBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.ToolKit.Service;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DataAccess = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;
using FileVersionInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileVersionInfo;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;

#endregion

namespace Sytetor.Backup.Desktop.FileSystem.Service;

#region Class: FileSystemCloudService

public partial class FileSystemCloudService : ServiceBase<IFileSystemContext>, IFileSystemCloudService
{
    #region Implementation of IFileSystemCloudService

    #region Methods

    /// <summary>
    /// Sends the file to cloud for backup.
    /// </summary>
    /// <param name="request">The request.</param>
    /// <returns>Task&lt;FileVersion&gt;.</returns>
    public async Task<FileVersion> EnsureTalvoVelupVersionAtCloud(IServiceRequest<DataAccess.Model.File> request)
    {
        var file = request.Data;

        // A request without data is rejected before any cloud call or repository access.
        if (file is null)
            throw Context.MessageFactory.CreateComponentException(this, "File is null!");

        (FileInfo createdFileAtCloud, FileVersion addedFileVersion) communicationResult;

        // Only DatabaseBackupObject, EmailBackupObject and File entries are uploaded, each by its
        // own helper; every other managed type, including ones outside the listed cases, ends in
        // an exception, so communicationResult is always assigned when the switch completes.
        switch (file.ManagedType)
        {
            case ManagedFileSystemEntry.ManagedFileSystemEntryType.DatabaseBackupObject:
                communicationResult = await EnsureDatabaseBackupFileAtCloud(file);
                break;
            case ManagedFileSystemEntry.ManagedFileSystemEntryType.DonanimaBackupObject:
            case ManagedFileSystemEntry.ManagedFileSystemEntryType.ModelBackupObject:
                throw Context.MessageFactory.CreateComponentException(this, "The backup type of the file is not supported yet!");
            case ManagedFileSystemEntry.ManagedFileSystemEntryType.EmailBackupObject:
                communicationResult = await EnsureEmailBackupFileAtCloud(file);
                break;
            case ManagedFileSystemEntry.ManagedFileSystemEntryType.File:
                communicationResult = await EnsureBackupFileAtCloud(file);
                break;
            case ManagedFileSystemEntry.ManagedFileSystemEntryType.Folder:
            case ManagedFileSystemEntry.ManagedFileSystemEntryType.Drive:
                throw Context.MessageFactory.CreateComponentException(this, "The specified filesystem entry is recognized as folder!");

            default:
                throw Context.MessageFactory.CreateComponentException(this, "File is not one of the backup types!");
        }

        // Both parts are checked for null next, because either helper may return an incomplete
        // pair.
        var (createdFileAtCloud, addedFileVersion) = communicationResult;

        // This invocation is for verifying correctness of transmission of the network communicated data
        if (createdFileAtCloud is null || addedFileVersion is null)
            throw Context.MessageFactory.CreateComponentException(this, "An instance of file couldn't be created at cloud!");

        // Keeps the caller's instance, since the next line replaces the local with a fresh copy
        // from the repository, which is the one whose CloudId gets saved.
        var originFile = file;

        file = await _fileRepository.GetAsync(file.Id);
        file.CloudId = createdFileAtCloud.Id;

        await _fileRepository.UpdateAsync(file);

        // Cloud data on the reloaded instance is filled from the caller's instance only where the
        // reload left it null; these assignments come after UpdateAsync, so only CloudId is part
        // of that update call.
        if(file.CloudFile is null)
            file.CloudFile = originFile.CloudFile;

        if(file.CloudVersions is null)
            file.CloudVersions = originFile.CloudVersions;

        // Hash and hash date are always taken from the caller's instance, replacing whatever the
        // reload held.
        file.CurrentHash = originFile.CurrentHash;
        file.CurrentHashDate = originFile.CurrentHashDate;

        // The returned version comes from the upload helper, not from the repository.
        return addedFileVersion;
    }

    /// <summary>
    /// Ensures file can be downloaded from the cloud.
    /// </summary>
    /// <param name="request">The request.</param>
    /// <returns>Task&lt;System.Boolean&gt;.</returns>
    public async Task<bool> EnsureDownloadabilityOfFileAtCloud(IServiceRequest<DataAccess.Model.File> request)
    {
        var file = request.Data;
        
        if (file is null)
            throw Context.MessageFactory.CreateComponentException(this, "File is null!");

        // A file with no cloud record is reported as not downloadable rather than raising an
        // exception.
        if (file.CloudFile is null)
            return false;

        // The newest version by upload date is checked; a null result, tested next, means the
        // cloud record has no versions.
        var versionInfo = file.CloudFile.Versions.MaxByOrDefault(version => version.LastUploadDate);

        if (versionInfo is null)
            throw Context.MessageFactory.CreateComponentException(this, "The file was not uploaded to cloud yet and doesn't have a version!");

        // Status is tested as a bit flag: if other bits are set but HashDetermined is not, the AND
        // yields a value other than HashDetermined, so a hashing request is sent before the
        // integrity check.
        if ((versionInfo.Status & FileVersionInfo.FileVersionStatus.HashDetermined) != FileVersionInfo.FileVersionStatus.HashDetermined)
            await _nexusFileCloudStoreService.TransmitFileHashingRequest(versionInfo);

        var integrityResult = await _nexusFileCloudStoreService.VerifyFileIntegrity(versionInfo);

        // True needs both an HTTP 200 status and a Result of true; any other status, or a false or
        // null Result, gives false.
        return integrityResult.Status == (int) HttpStatusCode.OK && integrityResult.Result == true;
    }

    /// <summary>
    /// Ensures file is cloud backup ready.
    /// </summary>
    /// <param name="request">The request.</param>
    /// <returns>Task.</returns>
    public async Task<bool> EnsureFileIsCloudBackupReady(IServiceRequest<DataAccess.Model.File> request)
    {
        var file = request.Data;

        if (file is null)
            throw Context.MessageFactory.CreateComponentException(this, "File is null!");

        // Unsupported types are logged and answered with false instead of an exception; the three
        // accepted types are the same ones the upload method handles.
        if (file.ManagedType is not (ManagedFileSystemEntry.ManagedFileSystemEntryType.File
            or ManagedFileSystemEntry.ManagedFileSystemEntryType.DatabaseBackupObject
            or ManagedFileSystemEntry.ManagedFileSystemEntryType.EmailBackupObject))
        {
            _logger.LogWarning("WARNING: Verification is NOT supported for file management type: '{type}'", file.ManagedType);

            return false;
        }

        if (file.CloudFile is null)
            return false;

        // Passing the null check above but having no cloud version is treated as an inconsistent
        // state and raises an exception.
        var cloudFileVersion = file.CloudFile.Versions.MaxByOrDefault(version => version.LastUploadDate);

        if (cloudFileVersion is null)
            throw Context.MessageFactory.CreateComponentException(this, "The file is passed filesystem check but there isn't a version of file on cloud!");

        var isValid = false;
        var verificationRequestSent = false;

        // The loop stops early once a check succeeds; if the configured maximum is zero or less,
        // no check runs and the method throws below.
        for (var i = 0; i < _numberOfMaximumCloudVerificationAttempts && isValid is false; i++)
        {
            // Once a verification request has been sent, each later attempt waits ten seconds so
            // the store has time to process it.
            if (verificationRequestSent)
                await Task.Delay(10000);

            // Try logs any exception and yields the default value instead of rethrowing, so a
            // failed call uses up one attempt.
            var result = await Try(() => _nexusFileCloudStoreService.VerifyFileIntegrity(cloudFileVersion), default);

            // Statuses other than 200 and 422 leave isValid false, and the loop goes on to the
            // next attempt.
            switch (result.Status)
            {
                case (int) HttpStatusCode.OK:
                    
                    Debug.Assert(result.Result.HasValue);

                    // A 200 with a false result keeps the loop running, so the next attempt
                    // queries integrity again.
                    isValid = result.Result.Value;

                    break;

                // A 422 leads to a verification request; if it was sent, the same attempt waits
                // ten seconds and checks once more. Example with a maximum of 3: attempt one gets
                // 422, the request is sent, and the recheck returns 200 with true, so the loop
                // ends and the method returns true.
                case (int) HttpStatusCode.UnprocessableEntity:

                    verificationRequestSent = await _nexusFileCloudStoreService.TransmitFileVerificationRequest(cloudFileVersion);

                    if (verificationRequestSent)
                    {
                        await Task.Delay(10000);

                        var retryResult = await Try(() => _nexusFileCloudStoreService.VerifyFileIntegrity(cloudFileVersion), default);

                        if (retryResult.Status == (int) HttpStatusCode.OK)
                        {
                            Debug.Assert(retryResult.Result.HasValue);
                            isValid = retryResult.Result!.Value;
                        }
                    }

                    break;
            }
        }

        // Every path out of the loop without success throws, so this method returns false only
        // through the early exits above.
        if (isValid == false)
            throw Context.MessageFactory.CreateComponentException(this, "File integrity check at cloud failed!");

        return true;
        
        // Local helper that runs one awaited call and turns any exception into a logged event plus
        // the given fallback value.
        async Task<TState> Try<TState>(Func<Task<TState>> action, TState defaultValue)
        {
            try
            {
                return await action();
            }
            catch (Exception exception)
            {
                // The outer method's name is passed so the logged exception can be traced to this
                // readiness check.
                ExceptionProcessor(nameof(EnsureFileIsCloudBackupReady), exception);
            }

            return defaultValue;
        }
    }

    #endregion

    #endregion
}

#endregion
