/*
 * Loads the cached email-file records under the system root, collapses records that share a path
 * into one, then reconciles each remaining record's deleted state with the disk and the directory
 * exclusion keywords. Duplicates are deleted through the cloud service and dropped from the
 * working list before reconciliation runs. Changes made in memory, including those to each path's
 * kept record, are written back only for records that carry a CloudId. The result is the records
 * left with no DeletedAt.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.EmailBackup.Service
{
    public partial class EmailBackupService : ServiceBase<IEmailBackupContext>, IEmailBackupService
	{
        public async ValueTask<IEnumerable<File>> GetEmailFilesAsync(IServiceRequest request)
		{
			var rootReference = Context.Runtime.GetSystemRootReference();
			// The query reads from the discovery cache rather than scanning the disk, and includes
			// only entries matching the configured email extensions.
			var fileDiscoveryRequest = _fileSystemDiscoveryService.Context.MessageFactory.CreateDiscoveryRequestData(rootReference, FileSystemEntryType.File, extensionFilter: Context.ObjectFactory.CreateExtensionFilter(string.Empty, FilterMode.Include, Context.Configuration.GlobalPolicy.EmailFileExtensions), discoverySource: FileSystemEntryDiscoverySource.Cache, cancellationToken: request.CancellationToken);
			var emailFilesResponse = await _fileSystemDiscoveryService.GetFileSystemEntriesAsync(request.Reuse(fileDiscoveryRequest));
			emailFilesResponse.ThrowIfFailedOrNull("Unable to get email files!");
			// Entries that are not File records are dropped, so every later step works on File
			// instances only.
			var emailFiles = emailFilesResponse.Data.Where(entry => entry is File).Cast<File>().ToList();
			foreach (var duplicateSet in emailFiles.GroupBy(item => item.Path, (string path, IEnumerable<File> files) =>
            {
				// The group is materialised as a list so that Count, Except and the later loops
				// all see the same instances without re-running the ordering.
				files = files.OrderByDescending(file => file.Id).ToList();
				// The favoured record comes from a fallback chain. Synced cloud records beat
				// unsynced cloud records, which beat local-only records, and records that are not
				// deleted are preferred at each level. Within a tier, File type with status None
				// wins over File type, which wins over anything. Ties go to the newest SynchedAt,
				// then the highest CloudId, then the highest Id. For example, Id 5 (CloudId 10,
				// unsynced, File type) beats Id 7 (no CloudId), even though 7 is newer. The last
				// MaxBy cannot return null, because each group holds at least one record.
				return new DuplicateSet<string, File>
				{
					Key = path,
					FavouredItem = files.Where(file => file.CloudId.HasValue && file.DeletedAt.HasValue == false && file.SynchedAt.HasValue && file.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.File && file.MonitoringStatus == ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.None).MaxBy(file => file.SynchedAt)
					?? files.Where(file => file.CloudId.HasValue && file.DeletedAt.HasValue == false && file.SynchedAt.HasValue && file.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.File).MaxBy(file => file.SynchedAt)
					?? files.Where(file => file.CloudId.HasValue && file.DeletedAt.HasValue == false && file.SynchedAt.HasValue).MaxBy(file => file.SynchedAt)
					?? files.Where(file => file.CloudId.HasValue && file.DeletedAt.HasValue == false && file.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.File && file.MonitoringStatus == ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.None).MaxBy(file => file.CloudId)
					?? files.Where(file => file.CloudId.HasValue && file.DeletedAt.HasValue == false && file.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.File).MaxBy(file => file.CloudId)
					?? files.Where(file => file.CloudId.HasValue && file.DeletedAt.HasValue == false).MaxBy(file => file.CloudId)
					?? files.Where(file => file.CloudId.HasValue && file.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.File && file.MonitoringStatus == ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.None).MaxBy(file => file.CloudId)
					?? files.Where(file => file.CloudId.HasValue && file.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.File).MaxBy(file => file.CloudId)
					?? files.Where(file => file.CloudId.HasValue).MaxBy(file => file.CloudId)
					?? files.Where(file => file.DeletedAt.HasValue == false && file.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.File && file.MonitoringStatus == ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.None).MaxBy(file => file.Id)
					?? files.Where(file => file.DeletedAt.HasValue == false && file.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.File).MaxBy(file => file.Id)
					?? files.Where(file => file.DeletedAt.HasValue == false).MaxBy(file => file.Id)
					?? files.MaxBy(file => file.Id),
					Items = files
				};
			}).Where(item => item.Items.Count() > 1))
			{
				// Only groups holding more than one record reach this loop.
				Logger.LogDebug("Duplicate email files found for the path: {Key}\n\t\t{DuplicateSet}", duplicateSet.Key, string.Join("\n\t\t", duplicateSet.Items.Select(item => item.Reference)));
				// The kept record inherits the File type and None status if any duplicate had
				// them, so deleting the other records doesn't lose those flags.
				if (duplicateSet.Items.Any(item => item.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.File))
				{
					duplicateSet.FavouredItem.ManagedType = ManagedFileSystemEntry.ManagedFileSystemEntryType.File;
				}

				if (duplicateSet.Items.Any(item => item.MonitoringStatus == ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.None))
				{
					duplicateSet.FavouredItem.MonitoringStatus = ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.None;
				}

				foreach (var duplicateFile in duplicateSet.Items.Except(new[] { duplicateSet.FavouredItem }))
				{
					// The fourth argument and the reason text both reflect whether this duplicate
					// shares the favoured record's CloudId, while the third argument is fixed to
					// true.
					var deleteRequest = Context.MessageFactory.CreateDeleteRequest(
						this,
						duplicateFile,
						true,
						duplicateFile.CloudId != duplicateSet.FavouredItem.CloudId,
						duplicateFile.CloudId == duplicateSet.FavouredItem.CloudId ? "The file has the same CloudId as the favoured file" : "The file has a different CloudId than the favoured file");
					await _fileSystemCloudService.DeleteFileAsync(deleteRequest);
					// Removing the duplicate here keeps it out of the reconciliation loop, the
					// update and the returned result.
					emailFiles.Remove(duplicateFile);
				}
			}

			if (emailFiles.Any())
			{
				foreach (var emailFile in emailFiles)
				{
					// Any path that ends with none of the configured extensions is retyped as
					// Email, with the match ignoring case.
					if (!Context.Configuration.GlobalPolicy.EmailFileExtensions.Any(extension => emailFile.Path.EndsWith(extension, StringComparison.InvariantCultureIgnoreCase)))
					{
						emailFile.ManagedType = ManagedFileSystemEntry.ManagedFileSystemEntryType.Email;
					}
					// A live record is marked deleted with local time when its file is missing or
					// its path contains an exclusion keyword. The third request argument is true
					// only when the record was never synced.
					if (emailFile.DeletedAt is null && (!emailFile.Exists() || Context.Runtime.DirectoryExclusionKeywords.Any(keyword => emailFile.Path.Contains(keyword, StringComparison.InvariantCultureIgnoreCase))))
					{
						emailFile.DeletedAt = DateTime.Now;
						var deleteRequest = Context.MessageFactory.CreateDeleteRequest(
							this,
							emailFile,
							emailFile.SynchedAt is null,
							true,
							emailFile.Exists() ? $"The file is in an excluded directory: {Context.Runtime.DirectoryExclusionKeywords.FirstOrDefault(keyword => emailFile.Path.Contains(keyword, StringComparison.InvariantCultureIgnoreCase))}" : "The file doesn't exists physically anymore");
						await _fileSystemCloudService.DeleteFileAsync(deleteRequest);
					}
					else if (emailFile.DeletedAt is not null && emailFile.Exists() && !Context.Runtime.DirectoryExclusionKeywords.Any(keyword => emailFile.Path.Contains(keyword, StringComparison.InvariantCultureIgnoreCase)))
					{
						// A record deleted earlier is revived when the file exists again outside
						// the excluded directories.
						emailFile.DeletedAt = null;
					}
				}
				// Records without a CloudId are not sent, so their DeletedAt and ManagedType
				// changes stay in memory only.
				var updateResponse = await _fileSystemDiscoveryService.UpdateLocalFileSystemEntriesAsync(request.Reuse(emailFiles.Where(item => item.CloudId.HasValue)));
				updateResponse.ThrowIfFailedOrNull("Invalid response!");
			}

			// The result is a deferred query over the working list, so it reflects any later
			// change to these records' DeletedAt.
			return emailFiles.Where(entry => entry.DeletedAt is null);
        }
    }
}
