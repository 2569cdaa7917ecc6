/*
 * Cancels pending file transfers for a set of file ids and marks their in-memory transfer records
 * as failed. For each distinct id, a download is cancelled through the version management service
 * only while its status is processing or scheduled. An upload is cancelled through the upload
 * service only when the file's path appears in the current synchronization list. Unless the cancel
 * call reports failure, every unfinished record matching the request's domain, transfer type and
 * file id is gathered under the transfer lock, then updated and returned.
 */
#region Using Directives

using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

#endregion

namespace Sytetor.Backup.Desktop.FileSystem.Service;

public partial class FileSystemCloudService
{
	public async Task<List<FileTransferItem>> CancelTransferItemCollectionAsync(
		IServiceRequest<FileTransferRequest<long>> request)
	{
		var cancelRequest = request.Data;
		// Duplicate ids are dropped so each file is cancelled, and its records added, only once.
		var cancelRequestedFileIds = cancelRequest.Items.Distinct().ToList();
		List<FileTransferItem>? cancelledTransferItems = new List<FileTransferItem>();
		foreach (var cancelRequestedFileId in cancelRequestedFileIds)
		{
			// Stays false when no cancel call is made or a download cancel throws, so matching
			// records are still marked in those cases.
			bool cancellationFailed = false;
			var serviceRequest = Context.MessageFactory.CreateServiceRequest(
				this,
				cancelRequestedFileId);
			if (cancelRequest.TransferType == FileTransferType.Download)
			{
				var downloadStatus = await _versionManagementService
					.QueryDownloadStatus(serviceRequest);
				if (downloadStatus.Data is DownloadStatus.Processing
				    or DownloadStatus.Scheduled)
				{
					try
					{
						var cancellationResult = await _versionManagementService
							.CancelDownloadAsync(serviceRequest);
						// Counts as failed when the call is unsuccessful or its data is false.
						cancellationFailed = !cancellationResult.IsSuccessful ||
						                     !cancellationResult.Data;
					}
					catch
					{
						// ignored
					}
				}
			}
			else
			{
				if (cancelRequest.TransferType == FileTransferType.Upload)
				{
					var file = await
						_fileRepository.GetAsync(cancelRequestedFileId, "Parent");

					var fileReferencesWithinTransaction = await _fileUploadService.GetSynchronizationListAsync();
					// Paths are compared by their string forms, so the upload is cancelled only if
					// a synchronization entry has the same path.
					if (fileReferencesWithinTransaction.Data.FirstOrDefault(synchInfo =>
						    file.Path.ToPathString() == synchInfo.Path.ToPathString()) is not null)
					{
						var cancellationResult = await _fileUploadService
							.CancelUploadAsync(serviceRequest);
						cancellationFailed = !cancellationResult.IsSuccessful ||
						                     !cancellationResult.Data;
					}
				}
			}

			if (!cancellationFailed)
			{
				List<FileTransferItem> relatedItems;
				// Only the query runs under the lock; ToList takes a snapshot so the status
				// updates below happen outside it.
				lock (_transferLock)
				{
					relatedItems = _fileTransferItems.Where(fileTransferItem => fileTransferItem.Request.Domain ==
					                                                            cancelRequest.Domain &&
					                                                            fileTransferItem.TransferType ==
					                                                            cancelRequest.TransferType)
						.Where(transferItem => transferItem.FileId == cancelRequestedFileId &&
						                       !_finishedFileTransferStatuses.Contains(transferItem.Status))
						.ToList();
				}

				foreach (var transferItem in relatedItems)
				{
					// Cancelled items are recorded as failed, with a fixed message and the local
					// finish time.
					transferItem.Status = FileTransferStatus.Failed;
					transferItem.Message = "Cancelled by the user!";
					transferItem.FinishedAt = DateTime.Now;

					cancelledTransferItems.Add(transferItem);
				}
			}
		}

		// Empty when no id matched an unfinished record.
		return cancelledTransferItems;
	}
}
