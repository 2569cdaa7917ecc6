/*
 * Turns a file transfer request into a list of transfer items and decides for each whether it may
 * run. Each item gets a status and a message explaining the decision. Each mapped item is
 * initialized and its cloud versions are fetched. It is then checked, in a fixed order, against
 * local existence, cloud state, other live transfers and an optional caller validator. Depending
 * on the request's tracking behaviour, the item is then added to the service's shared
 * _fileTransferItems collection.
 */
using AutoMapper;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Enums;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.FileSystem.Service
{
    public partial class FileSystemCloudService : ServiceBase<IFileSystemContext>, IFileSystemCloudService
    {
        /// <summary>
        /// The configurator is passed unchanged to InitializeFileTransferItemAsync for every item.
        /// The returned items include rejected ones, which are left NotExecutable with a reason in
        /// Message.
        /// </summary>
        public async Task<IEnumerable<FileTransferItem>> SetFileTransferItemsAsync(FileTransferRequest<FileIdVersionPair> fileTransferRequest, Action<FileTransferItemInformationOptions>? configurator = null)
        {
            // ToList materializes the mapping once, so the objects mutated in the loop are the
            // same ones tracked and returned.
            var fileTransferItems = Context.Mapper.Map<IEnumerable<FileTransferItem>>(fileTransferRequest).ToList();

            foreach (var fileTransferItem in fileTransferItems)
            {
                await InitializeFileTransferItemAsync(fileTransferItem, configurator);

                // When no local file was identified, -1 is sent as the file id. Whatever comes
                // back is never used, because the File == null branch below is taken first.
                var fileVersionInfoListServiceRequest = Context.MessageFactory.CreateServiceRequest(this, Context.ObjectFactory.CreateDomainItemSet(fileTransferRequest.Domain, fileTransferItem.File?.Id ?? -1));
                var fileVersionInfoListServiceResponse = await GetFileVersionsAsync(fileVersionInfoListServiceRequest);

                // Matches the version the request asked for. This stays null if the version list
                // or its data is null.
                var filteredVersion = fileVersionInfoListServiceResponse.Data?.FirstOrDefault(item => item.FileVersionId == fileTransferItem.Request.FileVersionId);

                // Defaults to NotExecutable. Only the validator branch at the end can set
                // Executable, so every earlier rejection just sets a message.
                fileTransferItem.Status = FileTransferStatus.NotExecutable;

                // The checks are ordered, and only the first failing one sets the message. For
                // example, a download whose CloudFile is null reports that case even if the
                // version is also missing.
                if (fileTransferItem.File == null)
                {
                    fileTransferItem.Message = "The file is not identified locally!";
                }
                else if (fileTransferItem.TransferType == FileTransferType.Upload && !fileTransferItem.File.Exists())
                {
                    fileTransferItem.Message = "The file doesn't exists physically!";
                }
                else if (fileTransferItem.TransferType == FileTransferType.Download && fileTransferItem.CloudFile == null)
                {
                    fileTransferItem.Message = "The requested file has not been backed up to the cloud yet!";
                }
                else if (fileTransferItem.TransferType == FileTransferType.Download && filteredVersion == null)
                {
                    fileTransferItem.Message = "The requested file version was not found!";
                }
                else if (fileTransferItem.TransferType == FileTransferType.Download && filteredVersion?.StatusId == (ushort)FileVersionStatusType.Activating)
                {
                    fileTransferItem.Message = "The requested file version has not been uploaded to cloud yet!";
                }
                else
                {
                    // Fetches the live transfers for this file id and location, so that conflicts
                    // can be detected before this item is accepted.
                    var listedTransferItems = (await GetAliveFileTransferItems(fileTransferItem.File.Id, fileTransferItem.Location)).ToList();

                    // A live transfer of the same file, other than this item itself.
                    var sameEnitityTransferItem = listedTransferItems.FirstOrDefault(item => item.File?.Id == fileTransferItem.File.Id && item != fileTransferItem && item.IsAlive);
                    // A live transfer of a different file at the same path. Only trailing
                    // directory separators are trimmed, so "C:\data\" equals "C:\data", while the
                    // comparison otherwise stays exact and case-sensitive.
                    var samePhysicalLocationTransferitem = listedTransferItems.FirstOrDefault(item => item.File?.Id != fileTransferItem.File.Id && item != fileTransferItem && item.IsAlive && item.Location.TrimEnd(Path.DirectorySeparatorChar) == fileTransferItem.Location.TrimEnd(Path.DirectorySeparatorChar));

                    // A same-file conflict takes precedence over a same-path conflict when both
                    // exist.
                    var blockingTransferItem = sameEnitityTransferItem ?? samePhysicalLocationTransferitem;

                    if (blockingTransferItem != null)
                    {
                        var strTransferType = blockingTransferItem.TransferType.ToString().ToLowerInvariant() ?? string.Empty;
                        // Despite its name, this holds an ApplicationDomain value, not a string.
                        // It falls back to Undefined when the blocking item has no request.
                        var strApplicationDomain = blockingTransferItem.Request?.Domain ?? ApplicationDomain.Undefined;
                        var strFileTransferItemTransferType = fileTransferItem.Request?.TransferType.ToString()?.ToLowerInvariant() ?? string.Empty;

                        // Messages split on whether the two transfers have the same direction and
                        // whether they involve the same file. Each message is worded differently
                        // when the blocker comes from this request's own domain.
                        if (blockingTransferItem.TransferType == fileTransferItem.TransferType)
                        {
                            if (((FileIdVersionPair)blockingTransferItem).FileId == ((FileIdVersionPair)fileTransferItem).FileId)
                            {
                                fileTransferItem.Message = $"{(strApplicationDomain == fileTransferItem.Request?.Domain ? $"The requested file is already in the {strFileTransferItemTransferType} list!" : $"The requested file is being {strFileTransferItemTransferType}ed by {strApplicationDomain}!")} File Id:{fileTransferItem.FileId}";
                            }
                            else
                            {
                                fileTransferItem.Message = $"{(strApplicationDomain == fileTransferItem.Request?.Domain ? $"The physical path for the {strFileTransferItemTransferType} is being used by another {strTransferType} process!" : $"The physical path for the {strFileTransferItemTransferType} is being used by a {strTransferType} process from {strApplicationDomain}!")} File path: {fileTransferItem.Location}";
                            }
                        }
                        else
                        {
                            if (((FileIdVersionPair)blockingTransferItem).FileId == ((FileIdVersionPair)fileTransferItem).FileId)
                            {
                                // Opposite directions on the same file are always refused, because
                                // upload and download cannot overlap.
                                fileTransferItem.Message = $"{(strApplicationDomain == fileTransferItem.Request?.Domain ? $"The requested file is being {strTransferType}ed now." : $"The requested file is being {strTransferType}ed by {strApplicationDomain}.")} A file can not be uploaded and downloaded at the same time! File Id: {fileTransferItem.FileId}";
                            }
                            else
                            {
                                fileTransferItem.Message = $"{(strApplicationDomain == fileTransferItem.Request?.Domain ? $"The physical path for the {strFileTransferItemTransferType} is being used by a {strTransferType} process!" : $"The physical path for the {strFileTransferItemTransferType} is being used by a {strTransferType} process from {strApplicationDomain}!")} File path: {fileTransferItem.Location}";
                            }
                        }
                    }
                    else
                    {
                        // With no validator supplied, the item is accepted with "Ok.". Otherwise
                        // the validator's first value decides the status and its second value
                        // supplies the message.
                        var execution = fileTransferItem.Request.PreTransferValidator?.Invoke(fileTransferItem.File, fileTransferItem.CloudFile, fileTransferItem) ?? (true, "Ok.");

                        fileTransferItem.Status = execution.Item1 ? FileTransferStatus.Executable : FileTransferStatus.NotExecutable;
                        // A null validator message still yields "Ok.", whatever the status is.
                        fileTransferItem.Message = execution.Item2 ?? "Ok.";
                    }
                }

                // Items are tracked whether or not they are executable. Only Skip leaves
                // _fileTransferItems untouched.
                if (fileTransferRequest.TrackingBehaviour != TrackingBehaviour.Skip)
                {
                    // Only AddOnlyIfNotTracking checks Contains first. Any other non-Skip
                    // behaviour adds the item even if it is already present.
                    if (fileTransferRequest.TrackingBehaviour != TrackingBehaviour.AddOnlyIfNotTracking || !_fileTransferItems.Contains(fileTransferItem))
                    {
                        _fileTransferItems.Add(fileTransferItem);
                    }
                }
            }

            // Returns every mapped item in mapping order, each with its final status and message.
            return fileTransferItems;
        }
    }
}
