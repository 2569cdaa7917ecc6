/*
 * Fills in local-record, cloud-file, version and size details on a batch of file transfer items,
 * in place. Options start from a factory default and a caller callback can change them; each flag
 * turns on one stage. The stages run in a fixed order: the local-record stage sets File and
 * CloudFileId, which the cloud-file and version stages then read. A final pass recomputes
 * location, cloud id and total length from whatever was loaded.
 */
using System.Linq.Expressions;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;

namespace Sytetor.Backup.Desktop.FileSystem.Service;

using Interoperability.Base.Encapsulation.Service;
using Interoperability.Domains.FileSystem.Service;
using Interoperability.Base.Encapsulation.Component;
using Interoperability.Domains.FileSystem.Context;
using Interoperability.Domains.FileSystem.Model.CloudOperations;
using Interoperability.Extensions;

public partial class FileSystemCloudService : ServiceBase<IFileSystemContext>, IFileSystemCloudService,
    IExceptionProcessor<EmailBackupProfile>
{
    public async Task LoadFileTransferItemInformation(Action<FileTransferItemInformationOptions>? configurator,
        IEnumerable<FileTransferItem> fileTransferItems)
    {
        var options = Context.ObjectFactory.CreateDefaultFileTransferItemInitializationOptions();

        configurator?.Invoke(options);

        // The list is built once so every stage below edits the same item objects, and a lazy
        // source is not enumerated again.
        fileTransferItems = fileTransferItems.ToList();

        if (options.IncludeLocalFileInstance)
        {
            // Items sharing a FileId are grouped so each id appears once.
            var fileLocalIdCloudIdDictionary = fileTransferItems.GroupBy(item => item.FileId).ToDictionary(group => group.Key,
                group => group.Select(item => item.CloudFileId).FirstOrDefault(id => id is not null));

            var localFiles = (await _fileRepositoryFactory.ScopeAsync(async repository =>
                (await repository.QueryLazyAsync(
                    file => fileLocalIdCloudIdDictionary.Keys.Contains(file.Id) || (file.CloudId != null && fileLocalIdCloudIdDictionary.Values.Contains(file.CloudId)),
                    "Parent")).ToList())).ToList();

            foreach (var fileTransferItem in fileTransferItems)
            {
                // The first record whose id equals FileId or whose path equals Location wins. A
                // record that was fetched only through its cloud id is not attached unless it also
                // matches one of these.
                fileTransferItem.File = localFiles.FirstOrDefault(localFile =>
                    localFile.Id == fileTransferItem.FileId || localFile.Path == fileTransferItem.Location);

                var item = fileTransferItem;

                // An existing CloudFileId is kept; the record's cloud id only fills a gap.
                item.CloudFileId ??= fileTransferItem.File?.CloudId;
            }
        }

        if (options.IncludeCloudFileInstance)
        {
            // One request object is created and reused for every item, each time with a different
            // payload.
            var serviceRequest = Context.MessageFactory.CreateServiceRequest(this);

            foreach (var fileTransferItem in fileTransferItems)
            {
                if (fileTransferItem.File is not null)
                {
                    var response = await GetCloudFileAsync(serviceRequest.Reuse(fileTransferItem.File));

                    fileTransferItem.CloudFile = response.Data;
                }
                else
                {
                    var response =
                        await GetCloudFileAsync(serviceRequest.Reuse(fileTransferItem.FileId));

                    fileTransferItem.CloudFile = response.Data;
                }
            }
        }

        if (options.IncludeCloudFileVersions)
        {
            // Only items with a cloud id get versions; the request is keyed on the local record's
            // id, or on the bare FileId when no local record was loaded.
            foreach (var fileTransferItem in fileTransferItems.Where(fti => fti.CloudFileId is not null))
            {
                var serviceRequest =
                    Context.MessageFactory.CreateServiceRequest(this,
                        Context.ObjectFactory.CreateDomainItemSet(ApplicationDomain.Unknown,
                            fileTransferItem.File?.Id ?? fileTransferItem.FileId));

                // If the cloud-file stage was off or gave no data, an empty FileInfo is created so
                // the versions can still be stored.
                fileTransferItem.CloudFile ??= new FileInfo();

                var response = await GetFileVersionsAsync(serviceRequest);

                fileTransferItem.CloudFile.Versions = response.Data;
            }
        }

        foreach (var item in fileTransferItems)
        {
            item.Message = null;
            // Downloads take their target path from the request, and only when it is a
            // LocatedDomainItemSet; other transfers use the local path.
            item.Location = item.TransferType == FileTransferType.Download ? (item.Request as LocatedDomainItemSet<FileIdVersionPair>)?.Location : item.File?.Path;
            item.CloudFileId = item.CloudFile?.Id ?? item.File?.CloudId;
            // An upload of a 2048-byte local file gives 2048, and a download with no cloud file
            // gives 0.
            item.TotalLength = item.TransferType != FileTransferType.Download ? item.File?.Length ?? 0 : item.CloudFile?.Length ?? 0;
        }
    }
}
