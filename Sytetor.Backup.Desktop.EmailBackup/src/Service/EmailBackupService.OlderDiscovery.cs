/*
 * Finds the email files stored under the system root and makes sure each path is kept as a single
 * record. Discovery goes through the file-system discovery service, filtered to the configured
 * email extensions. Records that share a path are grouped, one favoured record is chosen per
 * group, and the others are deleted through the cloud service. The remaining files are then
 * reconciled with the disk and the directory exclusion keywords. Changed records that have a cloud
 * id are saved back through the discovery service, and the files not marked deleted are returned.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Behavior;
using Sytetor.Backup.Desktop.Interoperability.Base.Utility;
using Sytetor.Backup.Desktop.Interoperability.Common.Result;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.EmailBackup.Service;

public partial class EmailBackupService : ServiceBase<IEmailBackupContext>, IEmailBackupService
{
    /// <summary>
    /// Returns the discovered email files left after deduplication whose DeletedAt is still null.
    /// Any failed or null result from discovery or from the update step goes through
    /// ThrowIfFailedOrNull, so the caller gets no partial list in that case.
    /// </summary>
    private async Task<IEnumerable<File>> DiscoverEmailFilesAsync(IServiceRequest request)
    {
        var configuration = Context.Configuration;
        // Discovery starts from the system root reference, so every email file reachable from
        // there is a candidate, not just one configured folder.
        var systemRoot = Context.Runtime.GetSystemRootReference();
        var fileSystemMessageFactory = _fileSystemDiscoveryService.Context.MessageFactory;
        var targetEntryType = FileSystemEntryType.File;
        // In Or mode the filter is built over the configured email extensions, so an entry passes
        // when it matches any one of them.
        var targetExtensionFilter = Context.ObjectFactory.CreateExtensionFilter("", Interoperability.Base.Filter.FilterMode.Or, configuration.GlobalPolicy.EmailFileExtensions);
        var discoverySource = FileSystemEntryDiscoverySource.Initial;
        var cancellationToken = request.CancellationToken;
        // Only files are targeted, the extension filter is applied, and discovery is marked as
        // Initial. The cancellation token of the incoming request is passed along so this
        // potentially long walk can be cancelled by the caller.
        var fileSystemDiscoveryRequestData = fileSystemMessageFactory.CreateDiscoveryRequestData(
                                                                                                 systemRoot,
                                                                                                 targetEntryType,
                                                                                                 null,
                                                                                                 null,
                                                                                                 targetExtensionFilter,
                                                                                                 null,
                                                                                                 null,
                                                                                                 null,
                                                                                                 null,
                                                                                                 null,
                                                                                                 true,
                                                                                                 discoverySource,
                                                                                                 false,
                                                                                                 false,
                                                                                                 true,
                                                                                                 false,
                                                                                                 null,
                                                                                                 false,
                                                                                                 false,
                                                                                                 default,
                                                                                                 cancellationToken
                                                                                                );

        // The incoming request is reused to carry the discovery data, so the request context
        // travels with it.
        var result = await _fileSystemDiscoveryService.GetFileSystemEntriesAsync(
                                                                                 request.Reuse(fileSystemDiscoveryRequestData)
                                                                                );

        // A failed or null discovery result stops the method here, before any deduplication or
        // deletion happens.
        result.ThrowIfFailedOrNull("Unable to get email files!");

        var entries = result.Data;
        // This is materialised as a mutable list because discarded duplicates are removed from it
        // later. The same list is then reconciled, partly saved, and filtered for the return
        // value.
        var filesWithDuplication = entries
                                  .Where(entry => entry is File)
                                  .Cast<File>()
                                  .ToList();
        // Files are grouped by exact Path, and each group becomes a DuplicateSet keyed by that
        // path. Groups with one file also get a set, but only larger groups are acted on below.
        var duplicateSets = filesWithDuplication
                           .GroupBy((item) => item.Path, (path, files) =>
                                    {
                                        // Sorting by Id descending matters for tie-breaking: MaxBy
                                        // returns the first element with the largest key. For
                                        // example, if two candidates have the same SynchedAt and
                                        // Ids 5 and 9, the one with Id 9 wins.
                                        files = files.OrderByDescending(file => file.Id).ToList();
                                        var duplicateSet = new DuplicateSet<string, File>
                                                           {
                                                               Key = path
                                                           };
                                        // Each fallback runs only when every stricter one above it
                                        // found nothing. Non-deleted records that have a cloud id
                                        // come first: synced ones by latest SynchedAt, then
                                        // unsynced ones by highest CloudId, at each stage
                                        // preferring monitored, then managed, then any. Next come
                                        // deleted records with a cloud id, then records with no
                                        // cloud id by highest Id. Example: a group of Id 3
                                        // (CloudId set, synced, deleted) and Id 7 (no CloudId, not
                                        // deleted) yields Id 3. A group is never empty, so the
                                        // last fallback always returns a file and FavouredItem is
                                        // never null.
                                        duplicateSet.FavouredItem = files.Where(file =>
                                                                                       file.CloudId is not null &&
                                                                                        file.DeletedAt is null &&
                                                                                        file.SynchedAt is not null &&
                                                                                        file.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.File &&
                                                                                        file.MonitoringStatus == ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored
                                                                               )
                                                                        .MaxBy(file => file.SynchedAt)
                                                 ?? files.Where(file =>
                                                                       file.CloudId is not null &&
                                                                        file.DeletedAt is null &&
                                                                        file.SynchedAt is not null &&
                                                                        file.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.File
                                                               )
                                                        .MaxBy(file => file.SynchedAt) // If there is no monitored file, get the managed one that was synched at the latest
                                                 ?? files.Where(file =>
                                                                       file.CloudId is not null &&
                                                                        file.DeletedAt is null &&
                                                                        file.SynchedAt is not null
                                                               )
                                                        .MaxBy(file => file.SynchedAt) // If there is no managed file, get the one that was synched at the latest
                                                 ?? files.Where(file =>
                                                                       file.CloudId is not null &&
                                                                        file.DeletedAt is null &&
                                                                        file.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.File &&
                                                                        file.MonitoringStatus == ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored
                                                               )
                                                        .MaxBy(file => file.CloudId) // If there is no synched file, get the one with the highest cloud id
                                                 ?? files.Where(file =>
                                                                       file.CloudId is not null &&
                                                                        file.DeletedAt is null &&
                                                                        file.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.File
                                                               )
                                                        .MaxBy(file => file.CloudId) // If there is no monitored file with non deleted, get the one with the highest cloud id
                                                 ?? files.Where(file =>
                                                                       file.CloudId is not null &&
                                                                        file.DeletedAt is null
                                                               )
                                                        .MaxBy(file => file.CloudId) // If there is no managed file with cloud id, get the one with the highest cloud id
                                                 ?? files.Where(file =>
                                                                       file.CloudId is not null &&
                                                                        file.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.File &&
                                                                        file.MonitoringStatus == ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored
                                                               )
                                                        .MaxBy(file => file.CloudId) // If there is no non deleted file, get the monitored one with the highest cloud id
                                                 ?? files.Where(file =>
                                                                       file.CloudId is not null &&
                                                                        file.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.File
                                                               )
                                                        .MaxBy(file => file.CloudId) // If there is no monitored file, get the managed one with the highest cloud id
                                                 ?? files.Where(file =>
                                                                       file.CloudId is not null
                                                               )
                                                        .MaxBy(file => file.CloudId) // If there is no managed file, get the one with the highest cloud id
                                                 ?? files.Where(file =>
                                                                       file.DeletedAt is null &&
                                                                        file.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.File &&
                                                                        file.MonitoringStatus == ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored
                                                               )
                                                        .MaxBy(file => file.Id) // If there is no favored file with cloud id, get the monitored one with the highest id
                                                 ?? files.Where(file =>
                                                                       file.DeletedAt is null &&
                                                                        file.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.File
                                                               )
                                                        .MaxBy(file => file.Id) // If there is no favored file, get the managed one with the highest id
                                                 ?? files.Where(file =>
                                                                       file.DeletedAt is null
                                                               )
                                                        .MaxBy(file => file.Id) // If there is no favored file, get the one with the highest id
                                                 ?? files.MaxBy(file => file.Id); // If there is no favored file, get the one with the highest id

                                        // Items keeps the whole Id-descending list, favoured
                                        // record included. The deletion loop relies on that to
                                        // tell the favoured record from the others.
                                        duplicateSet.Items = files;

                                        return duplicateSet;
                                    }
                                   );

        // Only paths with more than one record need any action; a single record is already its own
        // favoured item.
        foreach (var duplicateSet in duplicateSets.Where(item => item.Items.Count() > 1))
        {
            Logger.LogDebug(
                            "Duplicate email files found for the path: {Key}\n\t\t{DuplicateSet}",
                            duplicateSet.Key,
                            string.Join("\n\t\t", duplicateSet.Items.Select(item => $"Id: {item.Id}, CloudId: {item.CloudId}, ManagedType: {item.ManagedType}, MonitoringStatus: {item.MonitoringStatus}"))
                           );

            // The favoured record takes on the strongest state found in its group. If any
            // duplicate was managed as a File, the survivor becomes managed too, so deleting the
            // duplicates never drops that state for the path.
            if (duplicateSet.Items.Any(item => item.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.File))
            {
                duplicateSet.FavouredItem.ManagedType = ManagedFileSystemEntry.ManagedFileSystemEntryType.File;
            }

            // Monitoring is carried over in the same way: if any record for the path was
            // monitored, the favoured one is marked as monitored.
            if (duplicateSet.Items.Any(item => item.MonitoringStatus == ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored))
            {
                duplicateSet.FavouredItem.MonitoringStatus = ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored;
            }

            // Every record in the group except the favoured one is deleted.
            foreach (var file in duplicateSet.Items.Except(new[] { duplicateSet.FavouredItem }))
            {
                // The fourth argument is true only when the duplicate's CloudId differs from the
                // favoured one's, and the reason text records which case applied. Two records
                // whose CloudIds are both null count as equal here.
                var deleteEmailFileFileRequest = Context.MessageFactory
                                                        .CreateDeleteRequest(
                                                                             this,
                                                                             file,
                                                                             true,
                                                                             file.CloudId != duplicateSet.FavouredItem.CloudId,
                                                                             file.CloudId == duplicateSet.FavouredItem.CloudId ? "The file has the same CloudId as the favoured file" : "The file has a different CloudId than the favoured file"
                                                                            );

                // Deletions are awaited one at a time, in the group's Id-descending order.
                await _fileSystemCloudService.DeleteFileAsync(deleteEmailFileFileRequest);

                // Taking the duplicate out of the list keeps it out of the reconciliation, the
                // update call and the returned result.
                filesWithDuplication.Remove(file);
            }
        }

        // With nothing left after discovery and deduplication, both the reconciliation and the
        // update call are skipped.
        if (filesWithDuplication.Any())
        {
            foreach (var emailFile in filesWithDuplication)
            {
                // A file whose extension no longer matches any configured email extension is
                // re-marked as Other rather than dropped. It still goes through the checks below
                // and is returned if it is not marked deleted.
                if (!Context.Configuration.GlobalPolicy.EmailFileExtensions.Any(emailFile.MatchesExtension))
                {
                    emailFile.ManagedType = ManagedFileSystemEntry.ManagedFileSystemEntryType.Other;
                }

                // A live record is marked deleted when its file is gone from disk or lies under a
                // directory matching an exclusion keyword. Records already marked deleted skip
                // this branch, so no second delete request is sent for them.
                if (emailFile.DeletedAt is null && (!emailFile.Exists() || Context.Runtime.DirectoryExclusionKeywords.Any(emailFile.IsInKeyword)))
                {
                    // DateTime.Now stamps the deletion in local time on the in-memory record. That
                    // change reaches storage only through the update call below, and only if the
                    // record has a CloudId.
                    emailFile.DeletedAt = DateTime.Now;

                    // The third argument is true only for records that were never synced. The
                    // reason checks Exists again: if the file is still on disk, the cause must be
                    // an exclusion, and the first matching keyword is named.
                    var deleteEmailFileFileRequest = Context.MessageFactory
                                                            .CreateDeleteRequest(
                                                                                 this,
                                                                                 emailFile,
                                                                                 emailFile.SynchedAt is null,
                                                                                 true,
                                                                                 !emailFile.Exists() ? "The file doesn't exists physically anymore" : $"The file is in an excluded directory: {Context.Runtime.DirectoryExclusionKeywords.FirstOrDefault(emailFile.IsInKeyword)}"
                                                                                );

                    await _fileSystemCloudService.DeleteFileAsync(deleteEmailFileFileRequest);
                }
                else if (emailFile.DeletedAt is not null && emailFile.Exists() && !Context.Runtime.DirectoryExclusionKeywords.Any(emailFile.IsInKeyword))
                {
                    // A record previously marked deleted is revived when its file exists again and
                    // no exclusion keyword matches. It then appears in the returned result again.
                    emailFile.DeletedAt = null;
                }
            }

            // Only records that have a CloudId are sent for the local update. Records without one
            // are still reconciled and returned, but their changes, such as a new DeletedAt or
            // ManagedType, are not saved by this call.
            var updateResult = await _fileSystemDiscoveryService.UpdateLocalFileSystemEntriesAsync(
                                                                                              request.Reuse(filesWithDuplication.Where(item => item.CloudId is not null))
                                                                                             );

            // A failed or null update result stops the method before any file list is returned.
            updateResult.ThrowIfFailedOrNull("Invalid response!");
        }

        // This is a deferred LINQ query over the list. Callers see the list's contents and each
        // DeletedAt value as they are when they enumerate it, not when the method returns.
        return filesWithDuplication.Where(entry => entry.DeletedAt is null);
    }
}
