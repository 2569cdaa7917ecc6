/*
 * Looks up cloud versions of a single email file, and backs up a set of email files. The backup
 * first fetches the cloud records for the requested ids and then asks which of those files are due
 * on the local file system. It then hands both lists to the backup routine with an inclusion
 * filter and a validation callback, and finally cleans up the email folders.
 */
using Sytetor.Backup.Desktop.EmailBackup.Options;
using Sytetor.Backup.Desktop.EmailBackup.ServiceOperation;
using Sytetor.Backup.Desktop.EmailBackup.Validation;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.FileModel;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Base.Service.Event;
using Sytetor.Backup.Desktop.Interoperability.Base.Service.Event.Arguments;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service.Event.Arguments;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service.CloudOperations.Batch;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Autofac;
using Microsoft.Extensions.Logging;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.EmailBackup.Service
{
    public partial class EmailBackupService : ServiceBase<IEmailBackupContext>, IEmailBackupService
    {
        public async Task<IEnumerable<FileVersionInfo>> GetEmailVersionsAsync(IServiceRequest<long> request)
        {            
            // Wraps the single requested id in an Email-domain item set, built by the cloud
            // service's own object factory, because the cloud call takes a set.
            var cloudFileSet = Context.MessageFactory.CreateServiceRequest(this,
                    _fileSystemCloudService.Context.ObjectFactory.CreateDomainItemSet<long>(ApplicationDomain.Email, new[] { request.Data }));

            var response = await _fileSystemCloudService.GetFileVersionsAsync(cloudFileSet);

            // The response is checked before its Data is read.
            response.ThrowIfFailed("Invalid response!");

            // A missing result becomes an empty sequence, so callers never receive null.
            return response.Data ?? Array.Empty<FileVersionInfo>();
        }

        public async Task<IEnumerable<FileTransferItem>> BackupAsync(IServiceRequest<long[]> request)
        {
            // A transfer is kept if its status is Modified, New or Renamed, or if the request
            // source's full type name differs from the ModuleManager name. So only requests from
            // that exact type are limited to upload statuses; every other source passes all
            // transfers.
            Func<FileTransferItem, bool> GetFileTransferPredicate()
            {
                return fileTransfer => IsFileTransferForUpload(fileTransfer) ||
                    request.Source.GetType().FullName != "Sytetor.Backup.Desktop.ApplicationManager.Component.ModuleManager";

                bool IsFileTransferForUpload(FileTransferItem item)
                {
                    return item.Status == FileTransferStatus.Modified || item.Status == FileTransferStatus.New ||
                        item.Status == FileTransferStatus.Renamed;
                }
            }

            // All requested ids go into one Email-domain set, so the cloud records are fetched in
            // a single call.
            var cloudFilesResponse = await _fileSystemCloudService.GetFilesAsync(Context.MessageFactory.CreateServiceRequest(this,
                Context.ObjectFactory.CreateDomainItemSet<long>(ApplicationDomain.Email, request.Data)));

            cloudFilesResponse.ThrowIfFailed("Failed in retrieving cloud files for backup!");

            // The cloud records drive the local existence check, so only files known to the cloud
            // are examined.
            var fileSystemFilesResponse = await _emailBackupService.GetDueFilesExistenceAsync(
                Context.MessageFactory.CreateServiceRequest<IEnumerable<File>>(this, cloudFilesResponse.Data));

            fileSystemFilesResponse.ThrowIfFailed("Failed in retrieving file system files for backup!");

            // The validation callback ignores the file and cloud file and returns the validity
            // flag paired with its error from IsFileTransferValid.
            var fileTransfers = await _emailBackupService.BackupFilesAsync(Context.MessageFactory.CreateServiceRequest(
                this, request!.Data),
                cloudFilesResponse.Data!,
                fileSystemFilesResponse.Data!,
                GetFileTransferPredicate(),
                (file, cloudFile, fileTransfer) =>
                    (IsFileTransferValid(fileTransfer, out var validationError), validationError));

            // Runs after the backup call returns, whatever transfers it reports.
            await _serviceOperation.CleanupEmailFoldersAsync();

            return fileTransfers.Data ?? Array.Empty<FileTransferItem>();
        }
    }
}
