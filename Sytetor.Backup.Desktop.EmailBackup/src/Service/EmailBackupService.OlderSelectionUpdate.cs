/*
 * Keeps the stored email backup selection in line with a newly submitted file list and reads email
 * file data through the context. UpdateEmailBackupAsync first loads the available files through
 * GetAvailableEmailFilesAsync. It demotes every non-deleted email entry missing from the request
 * back to a regular file. It then saves all requested files as email entries through
 * _fileSystemDiscoveryService. GetEmailVersionsAsync returns version info for one file id.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.EmailBackup.Service
{
    public partial class EmailBackupService : ServiceBase<IEmailBackupContext>, IEmailBackupService
    {
        public async Task<IServiceResponse<bool>> UpdateEmailBackupAsync(IServiceRequest<IEnumerable<File>> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // get all files
                var result = await GetAvailableEmailFilesAsync(request);
                // If the lookup failed, this stops the update before any entry is changed.
                result.ThrowIfFailed("Invalid response!");

                // filter email files that are no longer selected
                var emailFiles = result.Data.ToList().Where(entry =>
                    entry.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.Email &&
                    !entry.DeletedAt.HasValue);
                // Example: stored email ids 1, 2 and 3 with request ids 2 and 4 give updatedFiles
                // 1 and 3, which become regular; 2 and 4 are then saved as email.
                var newEmailFilesIds = request.Data.Select(file => file.Id).ToList();
                var updatedFiles = emailFiles.Where(emailFile => !newEmailFilesIds.Contains(emailFile.Id))
                    .ToList();
                // An empty list means nothing was deselected, so the save call is skipped.
                if (updatedFiles.Any())
                {
                    updatedFiles.ForEach(emailFile =>
                    {
                        // mark as regular file
                        emailFile.ManagedType = ManagedFileSystemEntry.ManagedFileSystemEntryType.Regular;
                    });

                    // Demotions are saved first, so if this save fails the new selection is never
                    // written.
                    var updateFileResult =
                        await _fileSystemDiscoveryService.UpdateLocalFileSystemEntriesAsync(
                            request.Reuse(updatedFiles));

                    // evaluate result
                    updateFileResult.ThrowIfFailedOrEmpty("Unable to process existing email files!");
                }

                // update all email backup items with latest details
                var fileList = request.Data.ToList();
                // Every requested file is set to Email whatever its previous type, so entries that
                // were already email are written again as well.
                fileList.ForEach(entry => { entry.ManagedType = ManagedFileSystemEntry.ManagedFileSystemEntryType.Email; });
                var updateEmailFilesResult =
                    await _fileSystemDiscoveryService.UpdateLocalFileSystemEntriesAsync(request.Reuse(fileList));

                // evaluate result
                updateEmailFilesResult.ThrowIfFailedOrNull("Unable save the backup list!");

                // The method only reaches true after both saves have passed their checks.
                return true;
            });
        }

        public async Task<IServiceResponse<IEnumerable<File>>> GetAvailableEmailFilesAsync(
            IServiceRequest request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // query data
                var query = new EmailBackup_GetAvailableEmailFilesQuery();
                // The request's cancellation token is passed through to the context query.
                var result = await Context.GetAvailableEmailFilesAsync(query, request.CancellationToken);

                return result;
            });
        }

        public async Task<IServiceResponse<IEnumerable<FileVersionInfo>>> GetEmailVersionsAsync(IServiceRequest<long> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // query data
                var query = new EmailBackup_GetEmailFileVersionInfoQuery(request.Data);
                // request.Data is the file id whose versions are queried.
                var result = await Context.GetEmailFileVersionInfoAsync(query, request.CancellationToken);

                return result;
            });
        }
    }
}
