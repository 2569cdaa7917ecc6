/*
 * Gathers the email files to upload for a set of data source ids. GetFilesToUploadAsync asks the
 * file system cloud service for the entries of those sources, keeps the entries whose item type is
 * in the email filter, runs duplicate elimination on them and keeps the favoured file of each
 * duplicate set, then turns the result into transfer items. GetFilesToUploadSelectedAsync reuses
 * that list, applies a source-based filter and marks each item valid or invalid with a reason.
 * Each cloud service response goes through ThrowIfFailed before its data is read.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using static Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Factory.EmailBackupObjectFactory;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;

namespace Sytetor.Backup.Desktop.EmailBackup.Service;

public partial class EmailBackupService : ServiceBase<IEmailBackupContext>, IEmailBackupService
{
    public async Task<IServiceResponse<IEnumerable<FileTransferItem>>> GetFilesToUploadAsync(IServiceRequest<long[]> request)
    {
        var profiles = Context.MessageFactory.CreateServiceRequest
            (
                this,
                _fileSystemCloudService.Context.ObjectFactory.CreateDomainItemSet
                    (
                        ApplicationDomain.FileSystemDataSource,
                        request.Data
                    )
            );

        var entriesResponse = await _fileSystemCloudService.GetFilesByFileSystemDataSourceAsync(profiles);
        entriesResponse.ThrowIfFailed("Invalid response!");

        // Null data becomes an empty array, so an empty response yields an empty upload list
        // rather than a null.
        var entries = entriesResponse.Data ?? Array.Empty<FileEntryItem>();

        var email = EmailBackupClientExtensions.CreateEmailFilter();

        // The email-filtered entries are the ones to deduplicate, while BuildConditions walks
        // every entry returned, email or not.
        var emailFiles = _fileSystemCloudService.Context.ComputingModuleManager.PerformDuplicateElimination(
            entries.Where(x=> email.ItemTypes.Contains(x.EntryItem.ItemType)),
                                                         BuildConditions(request.Data))
                                                .Select(Selector);
        
        return CreateResponse(RequestIdentifier.GetFilesToUpload,request.Source, emailFiles.ConvertToFileTransferItems());

        // This is an iterator, so each entry gets its condition only when the duplicate
        // elimination enumerates it. The condition is written onto the entry object itself, so it
        // is the same object the first argument yields.
        IEnumerable<FileEntryItem> BuildConditions(long[] ids)
        {
            foreach (var item in entries)
            {
                var result = new ComputingModuleCondition<string>
                {
                    Item1 = nameof(File.FileSystemDataSourceId),
                    Item2 = CriterionOperation.EqualTo,
                    Item3 = string.Join(",", ids),
                    Item4 = ConditionGroup.Group7,
                    Item5 = item.EntryItem
                };
                
                item.ComputingModuleCondition = result;

                yield return item;
            }
        }

        // Prints the set key and every item tagged "favoured" or "to be deleted", then keeps only
        // the favoured item of the set.
        static File Selector(DuplicateSet<string,File> duplicateSet, int index)
        {
            Console.WriteLine(" ====================> " + duplicateSet.Key);
            foreach (var line in duplicateSet.Items.Select(item => $"{item} ({(item == duplicateSet.FavouredItem ? "favoured" : "to be deleted")})"))
            {
                Console.WriteLine("   ------------------> " + line);
            }

            return duplicateSet.FavouredItem;
        }
    }

    private async Task<IEnumerable<FileVersionInfo>> GetFileInfoAsync(IServiceRequest<long> request)
    {
        const ApplicationDomain applicationDomain= ApplicationDomain.FileSystemDataSource;

        // A single id is wrapped in a one-element array so the same domain item set shape as the
        // multi-id request can be used.
        var profile = Context.MessageFactory.CreateServiceRequest
            (
                this,
                _fileSystemCloudService.Context.ObjectFactory.CreateDomainItemSet
                    (
                        applicationDomain,
                        new[] { request.Data }
                    )
            );

        var versionsResponse = await _fileSystemCloudService.GetFileVersionsAsync(profile);
        versionsResponse.ThrowIfFailed("Invalid response!");

        // Null data is returned as an empty sequence.
        return versionsResponse.Data ?? Array.Empty<FileVersionInfo>();
    }
    
    public async Task<IServiceResponse<IEnumerable<FileTransferItem>>> GetFilesToUploadSelectedAsync(IServiceRequest<long[]> request)
    {
        var output = await GetFilesToUploadAsync(request);
        output.ThrowIfFailed("Invalid response!");

        // Select is deferred, so IsValid and InvalidReason are set on the transfer items when the
        // returned sequence is enumerated. This happens again on each enumeration.
        var emailFiles = (output.Data ?? Enumerable.Empty<FileTransferItem>())
            .Where(FileTransferFilter)
            .Select(item =>
            {
                // Only the transfer item is checked; the file and cloud file arguments are passed
                // as null.
                var (isValid, message) = Transformer(null, null, item);
                item.IsValid = isValid;
                item.InvalidReason = message;

                return item;
            });
        
        return CreateResponse(RequestIdentifier.GetFilesToUpload,request.Source, emailFiles);

        // The test ignores the item, so it keeps every item or drops every item. Items are dropped
        // only when the inclusion filter is active and the request source's full type name equals
        // the ModuleManager name.
        bool FileTransferFilter(FileTransferItem item) => 
            !IsInclusionFilterActive()  || request.Source.GetType().FullName != "Sytetor.Backup.Desktop.ApplicationManager.Component.ModuleManager";

        (bool, string) Transformer(File file, FileInfo cloudFile, FileTransferItem fileTransfer)=> (IsFileTransferValid(fileTransfer, out var message), message);
    }
}
