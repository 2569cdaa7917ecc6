/*
 * Chooses which locally discovered e-mail files get backed up, working through the file-system
 * discovery service. Available files are discovery entries of type Email that have no deletion
 * time. Version information is passed straight through to the same service. A backup call first
 * marks and saves each available file missing from the request as EmailDisabled, then marks and
 * saves every requested entry as EmailEnabled. Each method runs inside TryServiceResponseAsync, so
 * a thrown failure becomes its response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;

namespace Sytetor.Backup.Desktop.EmailBackup.Service;

public partial class EmailBackupService : ServiceBase<IEmailBackupContext>, IEmailBackupService
{
	public async Task<IServiceResponse<IEnumerable<File>>> GetAvailableEmailFilesAsync(IServiceRequest? request = default)
		=> await TryServiceResponseAsync(async () =>
		{
			// ThrowIfFailed stops the lookup on a failed response, so the filter below only sees
			// data from a successful call.
			var response = await _fileSystemDiscoveryService
				.GetFileSystemEntriesAsync()
				.ThrowIfFailed("Invalid response!");

			// Entries already marked EmailEnabled or EmailDisabled, and any with DeletedAt set,
			// are left out.
			var entries = response.Data!
				.ToList()
				.Where(entry => entry.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.Email &&
						!entry.DeletedAt.HasValue);

			return entries;
		});

	public async Task<IServiceResponse<IEnumerable<FileVersionInfo>>> GetFileVersionsInfoAsync(IServiceRequest<long> request)
		=> await TryServiceResponseAsync(async () =>
		{
			var response = await _fileSystemDiscoveryService
				.GetCurrentFileVersionsInfoAsync(request);

			return response.ThrowIfFailedOrNull();
		});

	public async Task<IServiceResponse<bool>> BackupAvailableEmailFilesAsync(IServiceRequest<IEnumerable<FileSystemEntryReference>>? request = default)
		=> await TryServiceResponseAsync(async () =>
		{
			var availableEmailFilesResponse = await GetAvailableEmailFilesAsync(request);

			availableEmailFilesResponse
				.ThrowIfFailed("Invalid response!");

			var availableEmailFiles = availableEmailFilesResponse.Data!
				.ToList()
				.Where(entry => entry.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.Email &&
						!entry.DeletedAt.HasValue);

			// The request and its Data must be non-null here, because their ids decide which
			// available files stay in the backup.
			var newEmailFilesIds = request!
				.Data!
				.Select(file => file.Id)
				.ToList();

			// For example, available ids 1, 2 and 3 with requested ids 2 and 4 give old files 1
			// and 3.
			var oldEmailFiles = availableEmailFiles
				.Where(emailFile => !newEmailFilesIds.Contains(emailFile.Id))
				.ToList();

			if (oldEmailFiles.Any())
			{
				oldEmailFiles
					.ForEach(emailFile =>
					{
						emailFile.ManagedType = ManagedFileSystemEntry.ManagedFileSystemEntryType.EmailDisabled;
					});

				// Disabled files are saved before the requested ones, and an empty result ends the
				// call before any entry is enabled.
				var oldEmailFilesUpdateResponse = await _fileSystemDiscoveryService
					.UpdateLocalFileSystemEntriesAsync(request.Reuse(oldEmailFiles));

				oldEmailFilesUpdateResponse
					.ThrowIfFailedOrEmpty("Unable to process existing email files!");
			}

			var entries = request
				.Data
				.ToList();

			entries.ForEach(file =>
			{
				// Every requested entry is enabled, including ones that were not among the
				// available files, such as id 4 above.
				file.ManagedType = ManagedFileSystemEntry.ManagedFileSystemEntryType.EmailEnabled;
			});

			// Persist new discovered e-mails.
			var updateResponse = await _fileSystemDiscoveryService
				.UpdateLocalFileSystemEntriesAsync(request.Reuse(entries));

			updateResponse
				.ThrowIfFailedOrNull("Unable save the backup list!");

			return true;
		});
}
