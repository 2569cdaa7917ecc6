/*
 * Fills in local and cloud details on a batch of file transfer items, changing the items in place,
 * in stages switched on by an options object that the optional configurator can adjust. Local file
 * records come from one repository query and are matched to items by local id or path. Cloud file
 * info and cloud versions are then fetched one item at a time. Order matters: the cloud fetch
 * prefers the matched local record, and the version stage depends on cloud ids filled in by the
 * local stage. A final pass over every item derives location, cloud id and total length from
 * whatever was gathered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations.Sessions;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Resources;
using Sytetor.Backup.Desktop.Interoperability.Services;

namespace Sytetor.Backup.Desktop.FileSystem.Service
{
    public partial class FileSystemCloudService : 
        ServiceBase<IFileSystemContext>, 
        IFileSystemCloudService, 
        IExceptionProcessor<EmailBackupProfile>
    {
        public async Task GatherFileInformation(IEnumerable<FileTransferItem> fileTransferItems, Action<FileTransferItemInformationOptions>? configurator = null) 
        {
            var options = Context.ObjectFactory.CreateDefaultFileTransferItemInitializationOptions(); 
            configurator?.Invoke(options);
            // Materialised once so every pass below walks the same item objects, and the changes
            // made in one stage are seen by the next.
            fileTransferItems = fileTransferItems.ToList();

            if (options.IncludeLocalFileInstance)
            {
                // Maps local id to cloud id; when two items share a FileId, only the first item's
                // cloud id is kept.
                var fileLocalIdCloudIdDictionary = new Dictionary<long, long?>();
                foreach (var item in fileTransferItems)
                {
                    if (!fileLocalIdCloudIdDictionary.Keys.Contains(item.FileId))
                    {
                        fileLocalIdCloudIdDictionary.Add(item.FileId, item.CloudFileId);
                    }
                }

                // Loads records whose id is a requested local id, or whose non-null cloud id
                // equals a requested one; the null check stops items without a cloud id from
                // matching records that also have none.
                var files = (await _fileRepositoryFactory.ScopeAsync(async repository => {
                    return (await repository.QueryLazyAsync(file => 
                        fileLocalIdCloudIdDictionary.Keys.Contains(file.Id) ||
                        (file.CloudId != null && fileLocalIdCloudIdDictionary.Values.Contains(file.CloudId)),
                        "Parent")).ToList();
                })).ToList();

                foreach (var fileTransferItem in fileTransferItems)
                {
                    // Takes the first record matching by id or by path equal to the item's
                    // Location, or null when none match.
                    fileTransferItem.File = files.FirstOrDefault(localFile => localFile.Id == fileTransferItem.FileId || localFile.Path == fileTransferItem.Location);
                    // An existing cloud id is kept; only a missing one is taken from the matched
                    // record.
                    if (fileTransferItem.CloudFileId is null)
                    {
                        fileTransferItem.CloudFileId = fileTransferItem.File?.CloudId;
                    }
                }
            }

            if (options.IncludeCloudFileInstance)
            {
                // A single request object is reused for each item, carrying the local record when
                // one was matched and otherwise just the local id.
                var request = Context.MessageFactory.CreateServiceRequest(this);

                foreach (var fileTransferItem in fileTransferItems)
                {
                    var response = fileTransferItem.File is not null
                        ? await GetCloudFileAsync(request.Reuse(fileTransferItem.File))
                        : await GetCloudFileAsync(request.Reuse(fileTransferItem.FileId));
                    fileTransferItem.CloudFile = response.Data;
                }
            }

            if (options.IncludeCloudFileVersions)
            {
                // Items still without a cloud id after the local stage get no version lookup.
                foreach (var fti in fileTransferItems.Where(fti => fti.CloudFileId.HasValue))
                {
                    // Queries versions for one id, the matched record's id or else the item's
                    // FileId, and creates an empty cloud file to hold them if none was fetched.
                    var request = Context.MessageFactory.CreateServiceRequest<DomainItemSet<long>>(this, Context.ObjectFactory.CreateDomainItemSet<long>((ApplicationDomain)1, new long[1] { fti.File?.Id ?? fti.FileId }));
                    (fti.CloudFile ?? (fti.CloudFile = new FileInfo())).Versions = (await GetFileVersionsAsync(request)).Data;
                }
            }

            foreach (var fileTransferItem in fileTransferItems)
            {
                fileTransferItem.Message = null;
                // Downloads take their location from the request; other types use the local path,
                // which is null without a matched record.
                fileTransferItem.Location = fileTransferItem.TransferType == FileTransferType.Download 
                    ? ((LocatedDomainItemSet<FileIdVersionPair>)fileTransferItem.Request)?.Location
                    : fileTransferItem.File?.Path;
                // The fetched cloud file wins over the local record; when both are absent, an
                // earlier cloud id is replaced by null.
                fileTransferItem.CloudFileId = fileTransferItem.CloudFile?.Id ?? fileTransferItem.File?.CloudId;
                // Downloads measure the cloud length, other types the local length, with 0 when
                // that source is missing.
                fileTransferItem.TotalLength = fileTransferItem.TransferType == FileTransferType.Download
                    ? fileTransferItem.CloudFile?.RealLength ?? 0
                    : fileTransferItem.File?.Length ?? 0;
            }
        }
    }
}
