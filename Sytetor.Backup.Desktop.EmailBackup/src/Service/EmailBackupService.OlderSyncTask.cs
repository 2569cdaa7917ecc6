/*
 * Reconciles the backup records of the email folders named in the request. It fetches their file
 * entries, groups entries that share a local path, and picks one favoured entry for each path that
 * has more than one. For each such set, it copies the favoured entry's volume and machine details
 * onto the others, checks or creates transfer items that link each other entry to the favoured one
 * as parent, and clears delete markers on the favoured entry's location file. Later passes reuse
 * the first response's list: they mark undeleted entries as email messages and hand stale or
 * conflicting transfer items to TryUpdateFileTransferItemStatus.
 */
namespace Sytetor.Backup.Desktop.EmailBackup.Service;

#region Using Directives Region
using Autofac;

using Common.Constants;

using Context;

using Interoperability.Domains.Common.Model;
using Interoperability.Domains.Common.Model.Communication;
using Interoperability.Domains.DataAccess.Base;
using Interoperability.Domains.DataAccess.Model;
using Interoperability.Domains.EmailBackup.Context;
using Interoperability.Domains.EmailBackup.Location;
using Interoperability.Domains.EmailBackup.Service;
using Interoperability.Domains.FileSystem.Context;
using Interoperability.Domains.FileSystem.Model;
using Interoperability.Domains.FileSystem.Model.CloudOperations;
using Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;
using Interoperability.Domains.FileSystem.Watcher;
using Interoperability.Domains.Firebase;
using Interoperability.Domains.Firebase.Service;
using Interoperability.Domains.Synchronization.Context;

using Interoperability.Base.Configuration;
using Interoperability.Base.Encapsulation.Component;
using Interoperability.Base.Encapsulation.Service;

using Logging;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json.Linq;

using Text;

using Time;

using User;
#endregion

/// <summary>
/// The email backup service class
/// </summary>
public partial class EmailBackupService : ServiceBase<IEmailBackupContext>,
	IEmailBackupService
{
	/// <summary>
	/// The sync task process method
	/// </summary>
	private async Task SyncTaskProcess(
		IServiceRequest<long[]>? requestInternal)
	{
		// The id array in requestInternal is passed straight to the context, and every later step
		// works on this one response body.
		IServiceResponse<IEnumerable<File>>? response =
			await this.Context.EmailBackupContext!.GetEmailBackupItemsByEmailFolderId(requestInternal);

		var parentLocalMap = response!.Body!
			.GroupBy(
				path => path!.LocalPath!,
				(path, files) =>
				{
					// Sorting by descending Id is kept in Items, so later passes over a set see
					// the newest rows first.
					files = files
						.OrderByDescending(file => file.Id)
						.ToList();

					var group = new DuplicateSet<string, File>
					{
						Key = path
					};

					// candidate pool — ordered by priority
					var file = files
						.Where(file =>
							file.CloudId.HasValue &&
							!file.DeletedAt.HasValue &&
							file.SynchedAt.HasValue &&
							file.ManagedType == ManagedFileSystemEntryType.EmailMessage &&
							file.MonitoringStatus == ManagedFileSystemEntryMonitoringStatus.Online)
						.MaxBy(file => file.SynchedAt)

						?? files
						.Where(file =>
							file.CloudId.HasValue &&
							!file.DeletedAt.HasValue &&
							file.SynchedAt.HasValue &&
							file.ManagedType == ManagedFileSystemEntryType.EmailMessage)
						.MaxBy(file => file.SynchedAt)

						?? files
						.Where(file =>
							file.CloudId.HasValue &&
							!file.DeletedAt.HasValue &&
							file.SynchedAt.HasValue)
						.MaxBy(file => file.SynchedAt)

						?? files
						.Where(file =>
							file.CloudId.HasValue &&
							!file.DeletedAt.HasValue &&
							file.ManagedType == ManagedFileSystemEntryType.EmailMessage &&
							file.MonitoringStatus == ManagedFileSystemEntryMonitoringStatus.Online)
						.MaxBy(file => file.CloudId)

						?? files
						.Where(file =>
							file.CloudId.HasValue &&
							!file.DeletedAt.HasValue &&
							file.ManagedType == ManagedFileSystemEntryType.EmailMessage)
						.MaxBy(file => file.CloudId)

						?? files
						.Where(file =>
							file.CloudId.HasValue &&
							!file.DeletedAt.HasValue)
						.MaxBy(file => file.CloudId)

						?? files
						.Where(file =>
							file.CloudId.HasValue &&
							file.ManagedType == ManagedFileSystemEntryType.EmailMessage &&
							file.MonitoringStatus == ManagedFileSystemEntryMonitoringStatus.Online)
						.MaxBy(file =>
							file.CloudId)

						?? files
						.Where(file =>
							file.CloudId.HasValue &&
							file.ManagedType == ManagedFileSystemEntryType.EmailMessage)
						.MaxBy(file =>
							file.CloudId)

						?? files
						.Where(file =>
							file.CloudId.HasValue)
						.MaxBy(file =>
							file.CloudId)

						?? files.Where(file =>
							!file.DeletedAt.HasValue &&
							file.ManagedType == ManagedFileSystemEntryType.EmailMessage &&
							file.MonitoringStatus == ManagedFileSystemEntryMonitoringStatus.Online)
						.MaxBy(file =>
							file.Id)

						?? files.Where(file =>
							!file.DeletedAt.HasValue &&
							file.ManagedType == ManagedFileSystemEntryType.EmailMessage)
						.MaxBy(file =>
							file.Id)

						?? files.Where(file =>
							!file.DeletedAt.HasValue)
						.MaxBy(file =>
							file.Id)

						?? files
						.MaxBy(file =>
							file.Id);

					// The cascade above relaxes one filter at a time. It first wants a
					// cloud-backed, undeleted, synched, online email message with the latest
					// SynchedAt, then ranks by highest CloudId, then by highest Id, and last takes
					// any row by Id. Example: for rows 7, 5 and 3, where only 5 has a CloudId, is
					// synched, online and an email message, row 5 wins even though 7 is newer.
					group.FavouredItem = file;
					group.Items = files;

					// Groups holding a single file are dropped by the filter below, so
					// parentLocalMap holds only real duplicates.
					return group;
				})
			.Where(item => item.Items.Count() > 1)
			.ToList();

		// The ids of the favoured entries are used as parent ids in the transfer item lookup that
		// follows.
		List<long> parentIds =
			(from parentLocalMapItem in parentLocalMap
			 where parentLocalMapItem?.FavouredItem
				is { Id: var parentId }
			 select parentId)
			.ToList();

		// With no duplicate sets, the whole reconciliation block is skipped and only the later
		// passes run.
		if (parentIds.Count > 0)
		{
			IServiceResponse<IEnumerable<FileTransferItem>>? responseFileTransferItems =
				await this.Context.EmailBackupContext!.GetFileTransferItems(
					new ServiceRequest<FileTransferItem>
					{
						Body = new FileTransferItem
						{
							File = new File
							{
								ParentFileSystemEntryId = parentIds
							}
						}
					});

			// Transfer items with no parent id are discarded, so every group key is a real parent
			// id.
			IGrouping<long?, FileTransferItem>[]? fileTransferItemGroups =
				responseFileTransferItems!.Body!
					.GroupBy(x => x.File!.ParentFileSystemEntryId)
					.Where(x => x.Key.HasValue)
					.ToArray();

			foreach (var parentLocalMapItem in parentLocalMap!)
			{
				File favouredFile = parentLocalMapItem!.FavouredItem!;

				// The volume path, machine name and serial number are aligned separately, and each
				// step runs only when the favoured entry has that value. The changes are made on
				// the fetched objects in memory.
				if (favouredFile.Location?.VolumeGuidPath is not null)
				{
					// Only entries that already have a volume path are changed, and the comparison
					// ignores case, so a path that differs only in letter case is left alone.
					foreach (
						File file in
						from file in parentLocalMapItem.Items!
						where file.Location?.VolumeGuidPath is not null &&
							!file.Location.VolumeGuidPath.Equals(
								favouredFile.Location.VolumeGuidPath,
								StringComparison.CurrentCultureIgnoreCase)
						select file)
					{
						file.Location!.VolumeGuidPath =
							favouredFile.Location.VolumeGuidPath;
					}
				}

				if (favouredFile.Location?.LocalMachineName is not null)
				{
					foreach (
						File file in
						from file in parentLocalMapItem.Items!
						where file.Location?.LocalMachineName is not null &&
							!file.Location.LocalMachineName.Equals(
								favouredFile.Location.LocalMachineName,
								StringComparison.CurrentCultureIgnoreCase)
						select file)
					{
						file.Location!.LocalMachineName =
							favouredFile.Location.LocalMachineName;
					}
				}

				if (favouredFile.Location?.VolumeSerialNumber
					is {
						High: not null,
						Low: not null
					})
				{
					// An entry is changed only when both halves of its serial are set and both
					// differ from the favoured entry's halves.
					foreach (
						File file in
						from file in parentLocalMapItem.Items!
						where file.Location?.VolumeSerialNumber is {
							High: not null,
							Low: not null
						} &&
							file.Location.VolumeSerialNumber.High !=
								favouredFile.Location.VolumeSerialNumber.High &&
							file.Location.VolumeSerialNumber.Low !=
								favouredFile.Location.VolumeSerialNumber.Low
						select file)
					{
						file.Location!.VolumeSerialNumber!.High =
							favouredFile.Location!.VolumeSerialNumber!.High;

						file.Location!.VolumeSerialNumber!.Low =
							favouredFile.Location!.VolumeSerialNumber!.Low;
					}
				}

				// These are the transfer items already filed under the favoured entry as their
				// parent.
				FileTransferItem?[] transferItemsFromFaboured =
					fileTransferItemGroups
						.Where(x =>
							x.Key == parentLocalMapItem.FavouredItem.Id)
						.SelectMany(x => x)
						.ToArray();

				foreach (var file in parentLocalMapItem!.Items!.Where(x => x != parentLocalMapItem.FavouredItem))
				{
					FileTransferItem?[] transferItemForFile =
						fileTransferItemGroups
							.Where(x =>
								x.Key == file.Id)
							.SelectMany(x => x)
							.ToArray();

					// When both the favoured entry and this entry have transfer items filed under
					// them, each of this entry's items is sent for a status update.
					if (transferItemsFromFaboured.Length > 0 &&
						transferItemForFile.Length > 0)
					{
						foreach (FileTransferItem? item in transferItemForFile)
						{
							await this.TryUpdateFileTransferItemStatus(item);
						}
					}
					else if (transferItemForFile.Length > 1)
					{
						// Otherwise, when this entry has several items, the one whose file has the
						// highest Id is kept and the rest are updated. Example: file ids 10, 12
						// and 15 keep 15 and update 10 and 12.
						FileTransferItem? itemForFile = transferItemForFile.OrderByDescending(
								x => ((BaseEntity<long>?)x!.File)!.Id)
							.FirstOrDefault()!;

						foreach (FileTransferItem? item in transferItemForFile
							.Where(x =>
								((BaseEntity<long>?)x!.File)!.Id !=
									((BaseEntity<long>?)itemForFile!.File)!.Id))
						{
							await this.TryUpdateFileTransferItemStatus(item);
						}
					}
				}

				// find missing transfer items
				var missing = parentLocalMapItem.Items
					.Where(x => x != parentLocalMapItem.FavouredItem &&
						!transferItemsFromFaboured.Any(t =>
							t!.File!.Id == x.Id));

				// Every non-favoured entry that has no transfer item under the favoured parent
				// gets one, created with the favoured id first and the entry id second.
				foreach (var m in missing)
				{
					await this.Context.EmailBackupContext!
						.CreateFileTransferItem(
							parentLocalMapItem!.FavouredItem!.Id,
							m!.Id);
				}

				// The favoured entry is read through ILocationAware to reach the file record of
				// its location.
				ILocationAware source = (parentLocalMapItem.FavouredItem as ILocationAware)!;

				if (source?.Location?.File is { } parentFile)
				{
					// Each delete marker is reset to null only when it is set. The update call
					// below still runs even when nothing changed.
					if (parentFile.DeleteDateAssumedMissing == true)
					{
						parentFile.DeleteDateAssumedMissing = null;
					}

					if (parentFile.DeleteDate.HasValue)
					{
						parentFile.DeleteDate = null;
					}

					if (parentFile.DeleteCandidate == true)
					{
						parentFile.DeleteCandidate = null;
					}

					// The second argument is passed as false here, as in the other update calls in
					// this method.
					await this.Context.EmailBackupContext.UpdateFileLocationFile(
						parentFile,
						false);
				}
			}
		}

		// ToList takes a snapshot first, so changing ManagedType inside the loop does not change
		// which entries are visited.
		foreach (File emailFile in response!.Body!
			.Where(x =>
				x.ManagedType != ManagedFileSystemEntryType.EmailMessage &&
				!x.DeletedAt.HasValue)
			.ToList())
		{
			emailFile.ManagedType = ManagedFileSystemEntryType.EmailMessage;

			await this.Context.EmailBackupContext!.UpdateFileSystemEntry(
				emailFile,
				false);
		}

		// This call has no filter, so it returns every transfer item the context holds and not
		// only those for the fetched folders.
		IServiceResponse<IEnumerable<FileTransferItem>>? fileTransferItems =
			await this.Context.EmailBackupContext!.GetFileTransferItems();

		// A transfer item is treated as outdated when its file's Id matches none of the entries
		// fetched at the start.
		FileTransferItem ?[] outDatedTransferItems =
			fileTransferItems!.Body!.Where(x =>
				!response.Body!.Any(y => y.Id == ((BaseEntity<long>?)x!.File)!.Id)).ToArray();

		foreach (FileTransferItem ?item in outDatedTransferItems)
		{
			await this.TryUpdateFileTransferItemStatus(item);
		}

		// Among items with AssumedComplete or ForceComplete status, it keeps groups of at least
		// two that share a file Id found in the fetched set and that have an item with a CloudId.
		// The first such item is the reference. Items whose file is outside the set, or whose
		// CloudId differs from the reference, are selected. Example: for CloudIds 40, 40 and 41,
		// the item with 41 is selected.
		FileTransferItem ?[] duplicateTransferItems =
		[
			.. from fileTransferItem in fileTransferItems.Body!
					.Where(x =>
						((FileSystemEntryTransferItem?)x)!.TransferStatus!.Value ==
							TransferFileEntryStatus.AssumedComplete ||
						 ((FileSystemEntryTransferItem?)x)!.TransferStatus!.Value ==
							TransferFileEntryStatus.ForceComplete)
					.DuplicateBy(item => ((BaseEntity<long>?)item!.File!)!.Id)
					.Where(item => item.Items.Count() > 1)!
				let fileIds =
					response.Body!.Select(entry => ((BaseEntity<long>)entry).Id).ToArray()
				where fileIds.Contains(((BaseEntity<long>)fileTransferItem.File!).Id)
				let fileTransferItemsWithCloudId =
					fileTransferItem.Items.Where(fileTransferItem =>
						fileTransferItem!.File!.CloudId.HasValue)
				where fileTransferItemsWithCloudId.Any()
				let fileTransferItemWithCloudId =
					fileTransferItemsWithCloudId.First()!
				from item in fileTransferItem!.Items
				where !fileIds.Contains(((BaseEntity<long>)item.File!).Id!) ||
					item!.File!.CloudId!.Value !=
						fileTransferItemWithCloudId!.File!.CloudId!.Value
				select item
		];

		// Every selected duplicate is sent for a status update one at a time, awaiting each call
		// in turn.
		foreach (var fileInformation in duplicateTransferItems)
		{
			await this.TryUpdateFileTransferItemStatus(fileInformation);
		}
	}
}
