/*
 * Deletes backed-up files in the cloud and locally, and builds FileVersion records for uploads.
 * DeleteCloudFileAsync optionally removes the cloud copy, then either removes the local record or
 * saves it marked as deleted. SynchronizeAndGetFileDetailsAsync builds a version from the local
 * file's own fields after syncing it. CreateFileVersionAsync builds one from the lengths, paths
 * and hash returned by the version management service.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;

namespace Sytetor.Backup.Desktop.FileSystem.Service;

public partial class FileSystemCloudService
    : ServiceBase<IFileSystemContext>, IFileSystemCloudService, IExceptionProcessor<EmailBackupProfile>
{
    private async Task<bool> DeleteCloudFileAsync(IServiceRequest<DeleteRequestData<File>> request)
    {
        var file = request?.Data?.Item;
        file.ThrowIfNull("File not specified!");
        // Keeps an existing deletion time and sets it to now only when unset, so the soft-delete
        // update below saves it.
        var deletedAt = file.DeletedAt ?? (file.DeletedAt = DateTime.Now);
        if (file.CloudId != null)
        {
            // A file with a CloudId but DeleteCloudItem false keeps its cloud copy and is only
            // soft-deleted locally below.
            if (request.Data.DeleteCloudItem)
            {
                try
                {
                    await _emailBackupApiClient.DeletePstFileAsync(file.CloudId.Value);
                }
                catch (ActivityException ex) when (ex.ErrorCode == 40308L)
                {
                }

                Logger.LogDebug("Cloud file deleted. {requestDataReason} {file}",
                    request.Data.Reason,
                    file);
            }
            else
            {
                Logger.LogDebug("Cloud file not deleted. {requestDataReason}: {file}",
                    request.Data.Reason,
                    file);
            }
        }
        else
        {
            Logger.LogDebug("Cloud file not deleted. File had no CloudId: {file}",
                file);
        }

        // A file with no CloudId has no cloud record to sync a deletion mark to, so it is always
        // hard-deleted.
        if (request.Data.HardDelete || file.CloudId == null)
        {
            await _fileRepository.DeleteAsync(file);
            Logger.LogDebug("Local file data hard-deleted. {message}: {file}",
                string.IsNullOrWhiteSpace(request.Data.Reason)
                ? file.CloudId == null ? "File CloudId was null" : "Hard-delete requested"
                : request.Data.Reason,
                file);
        }
        else
        {
            // Soft delete persists the DeletedAt value set above while keeping the row.
            await _fileRepository.UpdateAsync(file);
            Logger.LogDebug("Local file marked as deleted: {file}", file);
        }

        return true;
    }

    private async
    Task<(FileInfo file, FileVersion fileVersion)>
    SynchronizeAndGetFileDetailsAsync(File file)
    {
        // The version is built from the passed file after sync has finished, not from the returned
        // cloud info.
        var updatedFile = await SynchronizeFileToCloudAsync(file);
        var fileVersion = Context.ObjectFactory.CreateFileVersion(null, file.Id, file.CloudId,
            file.Name, file.UploadLength, file.RealLength,
            file.Type.ToString().ToLowerInvariant(), null, DateTime.Now,
            file.VersionPath, file.SignaturePath, file.Hash, null, null, null, null);
        return (updatedFile, fileVersion);
    }

    private async Task<FileVersion> CreateFileVersionAsync(File file)
    {
        // This service passes itself as the request's source.
        var versionRequest = Context.MessageFactory.CreateServiceRequest(this, file);
        var versionInfoResponse = await _versionManagementService.CreateVersionAsync(versionRequest);
        var versionInfo = versionInfoResponse.Data;
        var fileVersion = Context.ObjectFactory.CreateFileVersion(null, file.Id, file.CloudId,
            file.Name, versionInfo.VersionLength, versionInfo.RealLength,
            versionInfo.VersionType.ToString().ToLowerInvariant(), null, DateTime.Now,
            versionInfo.VersionPath, versionInfo.SignaturePath, versionInfo.VersionHash,
            null, null, null, null);
        return fileVersion;
    }
}
