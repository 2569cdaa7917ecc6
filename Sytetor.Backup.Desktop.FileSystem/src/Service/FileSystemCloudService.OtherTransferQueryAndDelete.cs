/*
 * Answers queries about file transfers and deletes files that may have a cloud copy.
 * GetFileTransferItems first purges stale transfers. It then filters the shared transfer list
 * under _transferLock and adds placeholder items for requested file ids that have no transfer.
 * Each item is expanded through GetExistingFileTransferItems, and the combined result is sorted
 * and initialized with the same information options. DeleteCloudFileAsync stamps a deletion time
 * and may delete the cloud copy through the email backup API. It then either removes the local
 * record or saves it as marked deleted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.FileSystem.Encapsulation;
using Sytetor.Backup.Desktop.FileSystem.Extensions;
using Sytetor.Backup.Desktop.FileSystem.Interop;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Backup.Model.Events;
using Sytetor.Backup.Desktop.Interoperability.Domains.Backup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Models;

namespace Sytetor.Backup.Desktop.FileSystem.Service;

public partial class FileSystemCloudService
    : ServiceBase<IFileSystemContext>,
        IFileSystemCloudService,
        IExceptionProcessor<EmailBackupProfile>
{
    public async
        System.Threading.Tasks.Task<
            System.Collections.Generic.List<
                Sytetor
                    .Backup
                    .Desktop
                    .Interoperability
                    .Domains
                    .FileSystem
                    .Model
                    .CloudOperations
                    .FileTransferItem
            >
        >
        GetFileTransferItems(
            Interoperability.Base.Encapsulation.Service.IServiceRequest<
                Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations.FileTransferQuery
            > request
        )
    {
        // Purging before the snapshot below keeps stale entries out of the query result.
        PurgeStaleTransfers();
        FileTransferQuery query = request.Data;

        List<FileTransferItem> transfers;
        // Filtering happens under _transferLock and ToList copies the matches, so the awaits that
        // follow work on a private list and never enumerate the shared collection.
        lock (_transferLock)
        {
            // Each unset filter matches everything: a query with only TransferType set and no
            // FileIds returns every transfer of that type from any domain or source.
            transfers = _fileTransferItems
                .Where(fileTransferItem =>
                    (
                        !query.TransferType.HasValue
                        || fileTransferItem.TransferType == query.TransferType.GetValueOrDefault()
                    )
                    && (
                        !query.TransferDomain.HasValue
                        || fileTransferItem.Request.Domain
                            == query.TransferDomain.GetValueOrDefault()
                    )
                    && (!query.TransferSourceId.HasValue || fileTransferItem.Request.SourceId == query.TransferSourceId.GetValueOrDefault())
                )
                .Where(fileTransfer =>
                    !query.FileIds.Any() || query.FileIds.Contains(fileTransfer.FileId)
                )
                .ToList();
        }

        // A requested id that matched no transfer gets a placeholder item holding only FileId and
        // the repository path; if the repository returns no file, Location stays null.
        foreach (long fileId in query.FileIds)
        {
            if (transfers.Any(fileTransferItem => fileTransferItem.FileId == fileId))
            {
                continue;
            }

            // This is the same list object as transfers, so placeholders added here are also
            // expanded by the loop further down.
            List<FileTransferItem> fileTransferItems = transfers;
            FileTransferItem fileTransferItem = new() { FileId = fileId };
            File? file = await _fileRepository.GetAsync(fileId);
            fileTransferItem.Location = file?.Path;
            fileTransferItems.Add(fileTransferItem);
        }

        // One delegate copies the three include flags from the query, so the lookup of existing
        // items and the final initialization use identical options.
        Action<FileTransferItemInformationOptions> transferItemInformationOptions = (
            FileTransferItemInformationOptions options
        ) =>
        {
            options.IncludeLocalFileInstance = request
                .Data
                .TransferItemInformationOptions
                .IncludeLocalFileInstance;
            options.IncludeCloudFileInstance = request
                .Data
                .TransferItemInformationOptions
                .IncludeCloudFileInstance;
            options.IncludeCloudFileVersions = request
                .Data
                .TransferItemInformationOptions
                .IncludeCloudFileVersions;
        };

        List<FileTransferItem> response = [];
        foreach (FileTransferItem op in transfers)
        {
            IEnumerable<FileTransferItem> existingFileTransferItems =
                await GetExistingFileTransferItems(
                    translationRequest: null,
                    fileId: op.FileId,
                    location: op.Location,
                    parameters: transferItemInformationOptions
                );
            // Items already present in response are skipped, so an item returned for more than one
            // transfer is added only once.
            response.AddRange(
                existingFileTransferItems.Where(item => !response.Contains(item))
            );
        }

        // Newest source version comes first; items without a SourceFileVersion have a null key,
        // which sorts after every dated item in descending order.
        response = response.OrderByDescending(x => x.SourceFileVersion?.VersionDate).ToList();
        await InitializeFileTransferItemsAsync(
            response,
            transferItemInformationOptions
        );

        return response;
    }

    public async Task<bool> DeleteCloudFileAsync(
        IServiceRequest<DeleteRequestData<File>> request
    )
    {
        // The null-conditional chain turns a missing request, data or item into a null file, which
        // the check on the next line handles.
        File? file = request?.Data?.Item;
        file.ThrowIfNull("File not specified!", null);
        // ??= keeps an existing deletion time, so deleting an already-deleted file does not move
        // its timestamp.
        file.DeletedAt ??= DateTime.Now;

        if (file.CloudId != null)
        {
            if (request.Data.DeleteCloudItem)
            {
                // An ActivityException with error code 40308 is swallowed and the method carries
                // on as if the cloud delete succeeded; any other exception from the call
                // propagates and stops the local update.
                try
                {
                    await _emailBackupApiClient.DeletePstFileAsync(file.CloudId.Value);
                }
                catch (ActivityException x) when (x.ErrorCode == 40308L)
                {
                }

                Logger.LogDebug(
                    "Cloud file deleted. {requestDataReason} {file}",
                    request.Data.Reason,
                    file
                );
            }
            else
            {
                Logger.LogDebug(
                    "Cloud file not deleted. {requestDataReason}: {file}",
                    request.Data.Reason,
                    file
                );
            }
        }
        else
        {
            Logger.LogDebug("Cloud file not deleted. File had no CloudId: {file}", file);
        }

        // A file without a CloudId always loses its local record, because no cloud copy refers to
        // it. For a cloud file, HardDelete chooses between removing the record and saving it with
        // DeletedAt set. For example, CloudId 7 with HardDelete false leads to UpdateAsync.
        if (request.Data.HardDelete || file.CloudId == null)
        {
            await _fileRepository.DeleteAsync(file);
            // The logged message is the caller's Reason when it is not blank; otherwise it names
            // which condition caused the hard delete.
            Logger.LogDebug(
                "Local file data hard-deleted. {message}: {file}",
                string.IsNullOrWhiteSpace(request.Data.Reason) ? file.CloudId == null
                        ? "File CloudId was null"
                        : "Hard-delete requested" : request.Data.Reason,
                file
            );
        }
        else
        {
            // CloudId != null && HardDelete != true
            await _fileRepository.UpdateAsync(file);
            Logger.LogDebug("Local file marked as deleted: {file}", file);
        }

        // Every path that does not throw returns true, including when the cloud copy was left in
        // place.
        return true;
    }
}
