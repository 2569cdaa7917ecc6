/*
 * Uploads a stored file's new version to the backend and announces it, and separately queues a
 * group of file/version pairs for sharing. UploadFileVersionAsync first prepares the version,
 * reloads the file record and merges cloud and hash data from the request. It then picks an upload
 * client by the entry's managed type and publishes a version-ready event built from the backend
 * operation id and the prepared version. SendFilesAsync turns each pair into a transfer item and
 * publishes one embed conversion work order, returning the publisher's answer.
 */
using System.Diagnostics.CodeAnalysis;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Exception;
using Sytetor.Backup.Desktop.Interoperability.Base.Exceptions;
using Sytetor.Backup.Desktop.Interoperability.Base.Validations;
using Sytetor.Backup.Desktop.Interoperability.Constants.CloudApiRoutes;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Folder;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;

namespace Sytetor.Backup.Desktop.FileSystem.Service;


public partial class FileSystemCloudService :
    ServiceBase<IFileSystemContext>,
    IFileSystemCloudService
{
    public async Task<bool> UploadFileVersionAsync(IServiceRequest<File> request)
    {
        var versionResult = await PrepareFileForSynchronizationAsync(request);
        // A failed or null preparation throws here, so versionResult.Data can be read below
        // without further checks.
        versionResult.ThrowIfFailedOrNull();

        /* at this point, version must be created
         after successful upload operation, version signature and version must be set */
        var file =await _fileRepository.GetAsync(request.Data.Id);
        // The null-coalescing assignments keep cloud data already stored on the record and take
        // the request's values only when the stored ones are null.
        file.CloudFile ??= request.Data.CloudFile;
        file.CloudVersions ??= request.Data.CloudVersions;
        // The hash and its date always come from the request, overwriting whatever the repository
        // returned.
        file.CurrentHash = request.Data.CurrentHash;
        file.CurrentHashDate = request.Data.CurrentHashDate;

        // Only FILE, EMAIL and GENERIC_FILE reach an upload client; every other type, and any
        // unlisted value, throws a component exception before anything is sent.
        FileOperationInfo? operationResult = file.ManagedType switch
        {
            ManagedFileSystemEntry.ManagedFileSystemEntryType.FILE 
                => await _databaseBackupFileApiClient.UploadFileAsync(file),
            ManagedFileSystemEntry.ManagedFileSystemEntryType.EMAIL 
                => await _emailBackupApiClient.UploadPstFileAsync((long)file.CloudId!),
            ManagedFileSystemEntry.ManagedFileSystemEntryType.GENERIC_FILE 
                => await _fileApiClient.UploadFileAsync(file),

            ManagedFileSystemEntry.ManagedFileSystemEntryType.FOLDER
                => throw Context.MessageFactory.CreateComponentException(this,
                    "The specified filesystem entry is recognized as folder!"),
            ManagedFileSystemEntry.ManagedFileSystemEntryType.FILE_OPERATION
                => throw Context.MessageFactory.CreateComponentException(this,
                    "The specified filesystem entry is recognized as folder!"),

            ManagedFileSystemEntry.ManagedFileSystemEntryType.DIRECTORY
                => throw Context.MessageFactory.CreateComponentException(this, "The backup type of the file is not supported yet!"),
            ManagedFileSystemEntry.ManagedFileSystemEntryType.DROP_REQUEST
                => throw Context.MessageFactory.CreateComponentException(this, "The backup type of the file is not supported yet!"),
            ManagedFileSystemEntry.ManagedFileSystemEntryType.REGISTRY_FILE
                => throw Context.MessageFactory.CreateComponentException(this, "File is not one of the backup types!"),
            
            
            _ => throw Context.MessageFactory.CreateComponentException(this, "File is not one of the backup types!")
        };


        // A null operation result from the chosen client stops the method, since the event below
        // needs its OperationId.
        if (operationResult is null)
        {
            throw Context.MessageFactory.CreateComponentException(this,
                "Couldn't create a backend operation for requested file synchronization!");
        }

        var version = versionResult.Data;
        // The version type string is turned into the enum by upper-casing only its first
        // character, so "incremental" is parsed as "Incremental"; Enum.Parse is case-sensitive
        // here and throws when no member matches, and an empty string fails on the index.
        var versionReadyMessage = _versionManagementService.Context.EventFactory.CreateVersionReadyEvent(operationResult.OperationId,
            file,
            Enum.Parse<VersionType>(version.VersionType[0].ToString().ToUpper() + version.VersionType.Substring(1)),
            version.VersionPath,
            version.Hash,
            version.Length,
            version.RealLength,
            version.SignaturePath);

        // The event is published on the topic carried by the event itself.
        await Context.Publisher.PublishAsync(versionReadyMessage, versionReadyMessage.Topic);

        // Reaching this line means every step succeeded, because each failure above is raised as
        // an exception rather than returned as false.
        return true;
    }

    /// <summary>
    /// This is related to directly sharing purposes
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    public async Task<bool> SendFilesAsync(
        IServiceRequest<FileTransferRequest<FileIdVersionPair>> request)
    {
        var itemList = new List<FileTransferItem>();

        // Parallel here
        Parallel.ForEach(request.Data.Data,
            fileId =>
            {
                // Items are built in parallel, so the list order need not match the order of the
                // request's pairs.
                var transferItem = FileTransferItem.FromPair(fileId);

                // List<T> is not thread-safe, so the lock keeps concurrent Add calls from the
                // parallel loop from corrupting it.
                lock (itemList)
                {
                    itemList.Add(transferItem);
                }
            });

        // The work order carries the request metadata and the caller's scope and goes to
        // Embed.Channel once the parallel loop has finished.
        var serviceResponse = await Context.Publisher.PublishAsync(
            Context.MessageFactory.CreateEmbedConversionWorkOrder(itemList, request.Data.RequestMetadata).WithContextScope(request.Scope),
            Embed.Channel
            );

        return serviceResponse.Data;
    }
}
