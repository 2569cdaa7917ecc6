/*
 * Builds the list of email files available for backup. It discovers file records under the system
 * root, limited to the configured email extensions, and keeps one favoured record for each path.
 * The duplicates are handed to the cloud service for deletion, after the favoured record takes
 * over the Backup type and Monitored status from its group. Each remaining record is then marked
 * deleted, restored or ignored according to the disk and the exclusion keywords. Records with a
 * CloudId are written back through the discovery service, and the records not marked deleted are
 * returned. Duplicates leave the working list before reconciliation, so only favoured records are
 * reconciled and returned.
 */
using System.Collections.Immutable;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;
using ManagedFileSystemEntryMonitoringStatus = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus;

namespace Sytetor.Backup.Desktop.EmailBackup.Service
{
    public partial class EmailBackupService : ServiceBase<IEmailBackupContext>, IEmailBackupService
    {
        /// <summary>
        /// The returned sequence is a deferred LINQ filter over the working list, so it is
        /// evaluated each time the caller enumerates it.
        /// </summary>
        public async Task<IServiceResponse<IEnumerable<File>>> GetAvailableEmailFilesAsync(IServiceRequest request)
        {
            return await TryServiceResponseAsync<IEnumerable<File>>(async () =>
            {
                var userRoot = Context.Runtime.GetSystemRootReference();
                var fileSystemMessageFactory = _fileSystemDiscoveryService.Context.MessageFactory;
                // perform a quick discovery first, updating the existing files if necessary
                var discoveryRequestData = fileSystemMessageFactory.CreateDiscoveryRequestData(userRoot, FileSystemEntryType.File, fileExtensionFilter: Context.ObjectFactory.CreateExtensionFilter("", FilterMode.WhiteList, Context.Configuration.GlobalPolicy.EmailFileExtensions), discoverySource: FileSystemEntryDiscoverySource.Physical, cancellationToken: request.CancellationToken);
                // The discovery is physical and whitelisted to GlobalPolicy.EmailFileExtensions,
                // and the caller's cancellation token travels in the request data.
                var discoveryResponse = await _fileSystemDiscoveryService.GetFileSystemEntriesAsync(request.Reuse(discoveryRequestData));
                discoveryResponse.ThrowIfFailedOrNull("Unable to get email files!");
                // Only File entries are kept. ToList gives a mutable list, so the duplicate loop
                // can remove from it and the later edits apply to these same objects.
                var existingEmailFiles = discoveryResponse.Data.Where(entry => entry is File).Cast<File>().ToList();
                // Grouping is by exact Path string. GroupBy is deferred and reads the whole list
                // when the loop below first asks for a group, so removals inside that loop do not
                // change the grouping.
                var duplicateResults = existingEmailFiles.GroupBy(item => item.Path, (path, files) =>
                {
                    // Prefer the non-deleted file that has been synched and that has been backed up
                    files = files.OrderByDescending(file => file.Id).ToList();
                    // The favoured record comes from the first non-null tier. First come synched
                    // records with a CloudId that are not deleted, latest SynchedAt wins, trying
                    // Backup and Monitored first, then Backup, then any. Next come records with a
                    // CloudId, first not deleted and then any, highest CloudId wins. Next come
                    // records that are not deleted, highest Id wins, and last the highest Id
                    // overall. MaxBy returns null on an empty tier, which moves the chain on. Ties
                    // go to the higher Id, since files is in descending Id order. Example: Id 5
                    // (synched, Ignored) and Id 7 (unsynched, Backup, Monitored), both with a
                    // CloudId; the first two tiers are empty and the third picks Id 5.
                    var duplicateSet = new DuplicateSet<string, File>
                    {
                        Key = path,
                        FavouredItem = files.Where(file =>
                            file.CloudId.HasValue && !file.DeletedAt.HasValue && file.SynchedAt.HasValue &&
                            file.ManagedType == ManagedFileSystemEntryType.Backup &&
                            file.MonitoringStatus == ManagedFileSystemEntryMonitoringStatus.Monitored)
                                          .MaxBy(file => file.SynchedAt) ??
                                       files.Where(file =>
                                                file.CloudId.HasValue && !file.DeletedAt.HasValue &&
                                                file.SynchedAt.HasValue && file.ManagedType == ManagedFileSystemEntryType.Backup)
                                           .MaxBy(file => file.SynchedAt) ??
                                       files.Where(file =>
                                                file.CloudId.HasValue && !file.DeletedAt.HasValue &&
                                                file.SynchedAt.HasValue)
                                           .MaxBy(file => file.SynchedAt) ??
                                       files.Where(file =>
                                                file.CloudId.HasValue && !file.DeletedAt.HasValue &&
                                                file.ManagedType == ManagedFileSystemEntryType.Backup &&
                                                file.MonitoringStatus == ManagedFileSystemEntryMonitoringStatus.Monitored)
                                           .MaxBy(file => file.CloudId) ??
                                       files.Where(file =>
                                                file.CloudId.HasValue && !file.DeletedAt.HasValue &&
                                                file.ManagedType == ManagedFileSystemEntryType.Backup)
                                           .MaxBy(file => file.CloudId) ??
                                       files.Where(file =>
                                                file.CloudId.HasValue && !file.DeletedAt.HasValue)
                                           .MaxBy(file => file.CloudId) ??
                                       files.Where(file =>
                                                file.CloudId.HasValue && file.ManagedType == ManagedFileSystemEntryType.Backup &&
                                                file.MonitoringStatus == ManagedFileSystemEntryMonitoringStatus.Monitored)
                                           .MaxBy(file => file.CloudId) ??
                                       files.Where(file =>
                                                file.CloudId.HasValue && file.ManagedType == ManagedFileSystemEntryType.Backup)
                                           .MaxBy(file => file.CloudId) ??
                                       files.Where(file =>
                                                file.CloudId.HasValue)
                                           .MaxBy(file => file.CloudId) ??
                                       files.Where(file =>
                                                !file.DeletedAt.HasValue && file.ManagedType == ManagedFileSystemEntryType.Backup &&
                                                file.MonitoringStatus == ManagedFileSystemEntryMonitoringStatus.Monitored)
                                           .MaxBy(file => file.Id) ??
                                       files.Where(file =>
                                                !file.DeletedAt.HasValue && file.ManagedType == ManagedFileSystemEntryType.Backup)
                                           .MaxBy(file => file.Id) ??
                                       files.Where(file =>
                                                !file.DeletedAt.HasValue)
                                           .MaxBy(file => file.Id) ??
                                       files.MaxBy(file => file.Id)
                    };

                    // Items holds every record of the path in descending Id order, the favoured
                    // one included.
                    duplicateSet.Items = files;

                    return duplicateSet;
                });

                // Paths with a single record skip this loop and go straight to reconciliation.
                foreach (var duplicateSet in duplicateResults.Where(item => item.Items.Count() > 1))
                {
                    // Reference equality marks which entry survives in the log output.
                    Logger.LogDebug("Duplicate email files found for the path: {Key}\n\t\t{DuplicateSet}", duplicateSet.Key,
                        string.Join("\n\t\t", duplicateSet.Items.Select(item => $"{item} ({((object)item == (object)duplicateSet.FavouredItem ? "favoured" : "to be deleted")})")));
                    // The favoured record inherits Backup and Monitored from any group member, so
                    // deleting the duplicates does not lose these flags.
                    if (duplicateSet.Items.Any(item => item.ManagedType == ManagedFileSystemEntryType.Backup))
                    {
                        duplicateSet.FavouredItem.ManagedType = ManagedFileSystemEntryType.Backup;
                    }
                    if (duplicateSet.Items.Any(item => item.MonitoringStatus == ManagedFileSystemEntryMonitoringStatus.Monitored))
                    {
                        duplicateSet.FavouredItem.MonitoringStatus = ManagedFileSystemEntryMonitoringStatus.Monitored;
                    }
                    // Every record other than the favoured one is deleted, one awaited call at a
                    // time.
                    foreach (var duplicateFile in duplicateSet.Items.Except(new[] { duplicateSet.FavouredItem }))
                    {
                        // The fourth argument is true only when the CloudIds differ. Two null
                        // CloudIds compare equal, so such a pair gets the same-CloudId reason.
                        var deleteRequest = Context.MessageFactory.CreateDeleteRequest(this, duplicateFile, true, duplicateFile.CloudId != duplicateSet.FavouredItem.CloudId, duplicateFile.CloudId == duplicateSet.FavouredItem.CloudId ? "The file has the same CloudId as the favoured file" : "The file has a different CloudId than the favoured file");
                        await _fileSystemCloudService.DeleteFileAsync(deleteRequest);
                        // Removal keeps the deleted duplicate out of reconciliation, the
                        // write-back and the result.
                        existingEmailFiles.Remove(duplicateFile);
                    }
                }

                // With no records left, the write-back is skipped. Only records with a CloudId are
                // written back below, so changes to records without one stay in memory.
                if (existingEmailFiles.Any())
                {
                    foreach (var emailFile in existingEmailFiles)
                    {
                        // The extension check ignores case. A record outside the policy becomes
                        // Ignored but stays in the list and can still be returned.
                        if (!Context.Configuration.GlobalPolicy.EmailFileExtensions.Any(filterExtension => string.Equals(filterExtension, emailFile.Extension, StringComparison.OrdinalIgnoreCase)))
                        {
                            emailFile.ManagedType = ManagedFileSystemEntryType.Ignored;
                        }
                        // Only records not yet deleted are checked here. A file missing on disk,
                        // or a path containing any exclusion keyword as a case-sensitive
                        // substring, marks the record deleted.
                        if (!emailFile.DeletedAt.HasValue && (!emailFile.Exists() || Context.Runtime.DirectoryExclusionKeywords.Any(exclusion => emailFile.Path.Contains(exclusion))))
                        {
                            // Local time is used. Setting DeletedAt drops the record from the
                            // result and is persisted by the write-back if the record has a
                            // CloudId.
                            emailFile.DeletedAt = DateTime.Now;
                            // The third argument is true only for records never synched. A missing
                            // file takes the reason first; otherwise the reason names the first
                            // matching keyword.
                            var deleteRequest = Context.MessageFactory.CreateDeleteRequest(this, emailFile, !emailFile.SynchedAt.HasValue, true, !emailFile.Exists() ? "The file doesn't exists physically anymore" : $"The file is in an excluded directory: {Context.Runtime.DirectoryExclusionKeywords.FirstOrDefault(exclusion => emailFile.Path.Contains(exclusion))}");
                            await _fileSystemCloudService.DeleteFileAsync(deleteRequest);
                        } 
                        else if (emailFile.DeletedAt.HasValue && emailFile.Exists() && !Context.Runtime.DirectoryExclusionKeywords.Any(exclusion => emailFile.Path.Contains(exclusion)))
                        {
                            // A record marked deleted whose file exists again outside the excluded
                            // directories is restored.
                            // Clearing DeletedAt puts it back in the result.
                            emailFile.DeletedAt = default;
                        }
                    }

                    (await _fileSystemDiscoveryService.UpdateLocalFileSystemEntriesAsync(request.Reuse(existingEmailFiles.Where(item => item.CloudId.HasValue)))).ThrowIfFailedOrNull("Invalid response!");
                }

                // Records marked deleted in this run, or still deleted and not restored, are left
                // out; Ignored records are still returned.
                return existingEmailFiles.Where(entry => !entry.DeletedAt.HasValue);
            });
        }
    }
}
