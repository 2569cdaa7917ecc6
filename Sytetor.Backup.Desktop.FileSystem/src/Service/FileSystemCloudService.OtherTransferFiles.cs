/*
 * Validates a batch of file transfer requests and returns one item per file, each with a status
 * and a message. Each requested entry is mapped to a FileTransferItem and initialized. Its file
 * versions are then fetched, and it is checked for a local file, a cloud copy and the wanted
 * version. It is also checked for clashes with live transfers on the same file or path. Only items
 * that pass every check, and any pre-transfer validator, end as Initialized. Items are recorded in
 * the shared list guarded by _transferLock, depending on the request's TrackingBehaviour.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Sytetor.Backup.Desktop.Interoperability.Base;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.FileSystem.Service
{
    public partial class FileSystemCloudService
        : ServiceBase<IFileSystemContext>, IFileSystemCloudService, IExceptionProcessor<EmailBackupProfile>
    {
        #region Public Methods

        /// <summary>
        /// Failed items are not dropped or thrown. Every mapped item comes back, so callers must
        /// read Status and Message to tell which transfers were accepted.
        /// </summary>
        public async Task<IEnumerable<FileTransferItem>> TransferFilesAsync(
            FileTransferRequest<FileIdVersionPair> fileTransferRequest, 
            Action<FileTransferItemInformationOptions> configurator = null)
        {
            // ToList fixes the mapped sequence. The same item objects are mutated in the loop,
            // stored in the shared list and returned.
            var fileTransferItems = Context.Mapper.Map<IEnumerable<FileTransferItem>>(fileTransferRequest).ToList();

            foreach (var fileTransferItem in fileTransferItems)
            {
                // Items are processed one at a time, each awaited before the next. Initialization
                // runs before the checks because they read File, CloudFile and Location on the
                // item.
                await InitializeFileTransferItemAsync(fileTransferItem, configurator);
                
                // When File is null the lookup is still made, with -1 as the id. The null File is
                // then rejected by the first check below.
                var fileVersionResponse = 
                    await GetFileVersionsAsync(Context.MessageFactory.CreateServiceRequest(this, 
                        Context.ObjectFactory.CreateDomainItemSet<long>(
                            fileTransferRequest.Domain, new[] { fileTransferItem.File?.Id ?? -1 })));
                
                // Data may be null, in which case fileVersion is null. That only matters for
                // downloads, where it yields the "version was not found" message.
                var fileVersion = fileVersionResponse
                    .Data?.FirstOrDefault(fileVersion => fileVersion.FileVersionId == fileTransferItem.FileVersionId);
                    
                // Failed is the default. Every rejecting branch below only sets Message, so the
                // item stays Failed unless the validator branch changes it.
                fileTransferItem.Status = FileTransferStatus.Failed;

                // The checks are ordered and only the first match sets the message. For example, a
                // download with no CloudFile reports that, even if its version is also missing.
                if (fileTransferItem.File is null)
                {
                    fileTransferItem.Message = "The file is not identified locally!";
                }
                else if (fileTransferItem.TransferType == FileTransferType.Upload && 
                         !fileTransferItem.File.Exists())
                {
                    fileTransferItem.Message = "The file doesn't exists physically!";
                }
                else if (fileTransferItem.TransferType == FileTransferType.Download && 
                         fileTransferItem.CloudFile is null)
                {
                    fileTransferItem.Message = "The requested file has not been backed up to the cloud yet!";
                }
                else if (fileTransferItem.TransferType == FileTransferType.Download && 
                         fileVersion is null)
                {
                    fileTransferItem.Message = "The requested file version was not found!";
                }
                else if (fileTransferItem.TransferType == FileTransferType.Download && 
                         fileVersion?.StatusId == 1)
                {
                    fileTransferItem.Message = "The requested file version has not been uploaded to cloud yet!";
                }
                else
                {
                    // Live items are looked up by both file id and location. A match may therefore
                    // belong to a different file that targets the same physical path.
                    var existingFileTransferItems = (await GetAliveFileTransferItems(fileTransferItem.File.Id, fileTransferItem.Location))
                        .ToList();
                    
                    // The pattern binds before &&, so this matches Created, Initialized or
                    // Scheduled items of the same transfer type. The next query matches the same
                    // statuses with the opposite type.
                    var onGoingFileTransferItem = existingFileTransferItems.FirstOrDefault(
                        fti => fti is { Status: FileTransferStatus.Created or FileTransferStatus.Initialized } or
                            { Status: FileTransferStatus.Scheduled } &&
                            fti.TransferType == fileTransferItem.TransferType);
                    
                    var transferCollisionTransferItem = existingFileTransferItems.FirstOrDefault(
                        fti => fti is { Status: FileTransferStatus.Created or FileTransferStatus.Initialized } or
                            { Status: FileTransferStatus.Scheduled } &&
                            fti.TransferType != fileTransferItem.TransferType);
                    
                    // A same-type transfer takes precedence over an opposite-type one when both
                    // exist, so only one conflict is reported.
                    var existingFileTransferItem = onGoingFileTransferItem ?? transferCollisionTransferItem;
                    
                    if (existingFileTransferItem is not null)
                    {
                        var existingFileTransferDescriptor = 
                            existingFileTransferItem.TransferType.ToString().ToLowerInvariant() ?? 
                                string.Empty;
                        
                        var existingRequestDomain = 
                            existingFileTransferItem.Request?.Domain ?? ApplicationDomain.Unknown;
                        
                        // This descriptor is taken from the request's TransferType, not the
                        // item's. It is empty when Request is null, leaving a gap in the message.
                        var newFileTransferDescriptor = 
                            fileTransferItem.Request?.TransferType.ToString().ToLowerInvariant() ?? 
                                string.Empty;
                        
                        // The four branches split on same or opposite type and same or different
                        // file. A same FileId means a duplicate request; a different one means a
                        // clash on the path.
                        if (existingFileTransferItem.TransferType == fileTransferItem.TransferType)
                        {
                            if (existingFileTransferItem.FileId == fileTransferItem.FileId)
                            {
                                fileTransferItem.Message =
                                    $"The requested file is{(fileTransferItem.Request?.Domain == existingRequestDomain ? 
                                        $" already in the {newFileTransferDescriptor} list!" : $" being {newFileTransferDescriptor}ed by {existingRequestDomain}!")} " +
                                    $"File Id:{fileTransferItem.FileId}";
                            }
                            else // existingFileTransferItem.FileId != fileTransferItem.FileId
                            {
                                fileTransferItem.Message =
                                    (fileTransferItem.Request?.Domain == existingRequestDomain
                                        ? $"The physical path for the {newFileTransferDescriptor} is being used by another {existingFileTransferDescriptor} process!"
                                        : $"The physical path for the {newFileTransferDescriptor} is being used by a {existingFileTransferDescriptor} process from {existingRequestDomain}!") +
                                    $" File path: {fileTransferItem.Location}";
                            }
                        }
                        else // existingFileTransferItem.TransferType != fileTransferItem.TransferType
                        {
                            if (existingFileTransferItem.FileId == fileTransferItem.FileId)
                            {
                                // Example: an upload for file 42 while a Scheduled download of
                                // file 42 exists in the same domain. The existing descriptor
                                // "download" plus "ed" gives "The requested file is being
                                // downloaded now. A file can not be uploaded and downloaded at the
                                // same time! File Id: 42".
                                fileTransferItem.Message =
                                    $"The requested file is{(fileTransferItem.Request?.Domain == existingRequestDomain ? 
                                        $" being {existingFileTransferDescriptor}ed now." : $" being {existingFileTransferDescriptor}ed by {existingRequestDomain}.")} " +
                                    $"A file can not be uploaded and downloaded at the same time! File Id: {fileTransferItem.FileId}";
                            }
                            else // existingFileTransferItem.FileId != fileTransferItem.FileId
                            {
                                fileTransferItem.Message =
                                    (fileTransferItem.Request?.Domain == existingRequestDomain
                                        ? $"The physical path for the {newFileTransferDescriptor} is being used by a {existingFileTransferDescriptor} process!"
                                        : $"The physical path for the {newFileTransferDescriptor} is being used by a {existingFileTransferDescriptor} process from {existingRequestDomain}!") +
                                    $" File path: {fileTransferItem.Location}";
                            }
                        }
                    }
                    else
                    {
                        // With no PreTransferValidator the tuple falls back to (true, "Ok."), so a
                        // conflict-free item becomes Initialized.
                        var (result, message) =
                            fileTransferItem.Request.PreTransferValidator?.Invoke(
                                fileTransferItem.File, fileTransferItem.CloudFile,
                                fileTransferItem) ?? 
                            (true, "Ok.");
                        
                        // A validator returning false keeps the item Failed, with the validator's
                        // message or "Ok." if that message is null.
                        fileTransferItem.Status = result 
                            ? FileTransferStatus.Initialized : FileTransferStatus.Failed;

                        fileTransferItem.Message = message ?? "Ok.";
                    }
                }
                
                // Items are tracked whether or not they failed. The only case skipped is an
                // AcceptOnPending behaviour that is not Persist.
                if (fileTransferRequest.TrackingBehaviour == TrackingBehaviour.Persist ||
                    fileTransferRequest.TrackingBehaviour != TrackingBehaviour.AcceptOnPending)
                {
                    lock (_transferLock)
                    {
                        // The list is checked and added to under one lock, so concurrent calls
                        // cannot interleave between the check and the add. Persist adds even when
                        // the item is already present; other behaviours add it only once.
                        if (fileTransferRequest.TrackingBehaviour == TrackingBehaviour.Persist ||
                            !_fileTransferItems.Contains(fileTransferItem))
                        {
                            _fileTransferItems.Add(fileTransferItem);
                        }
                    }
                }
            }
            
            // The returned items are the same instances that may have been added to the shared
            // list.
            return fileTransferItems;
        }

        #endregion
    }
}
