/*
 * Finds the email file records discovered locally under the system root, collapses records that
 * share a path down to one favoured record, and checks the survivors against the disk and the
 * directory exclusion keywords. Discovery is filtered by the configured email extensions. The
 * non-favoured records in each duplicate group are deleted through the cloud service and dropped
 * from the working list. The remaining records are then marked deleted, revived or reset one by
 * one, and those with a CloudId are written back through the discovery service. Only records not
 * marked deleted are returned.
 */
#region References

using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;
using ManagedFileSystemEntryMonitoringStatus = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus;

#endregion

namespace Sytetor.Backup.Desktop.EmailBackup.Service;

public partial class EmailBackupService : ServiceBase<IEmailBackupContext>, IEmailBackupService
{
    #region Implementation of IEmailBackupService

    public async Task<IServiceResponse<IEnumerable<File>>> GetAvailableEmailFilesAsync(IServiceRequest request)
    {
        // The ThrowIfFailedOrNull calls below end this delegate by throwing, so later steps such
        // as deletions only run once the earlier service calls have succeeded.
        return await TryServiceResponseAsync(async () =>
        {
            // get managed (existing) email files in all file systems

            var rootReference = Context.Runtime.GetSystemRootReference();

            // The message factory comes from the discovery service's context, not from this
            // service's own Context.
            var messageFactory = _fileSystemDiscoveryService.Context.MessageFactory;

            // The extension filter is built from GlobalPolicy.EmailFileExtensions, and the source
            // is Local, so only locally managed entries with an email extension come back.
            var discoveryRequestData = messageFactory.CreateDiscoveryRequestData(rootReference,
                FileSystemEntryType.FileSystemEntry,
                extensionFilter: Context.ObjectFactory.CreateExtensionFilter(string.Empty, filterValues: Context.Configuration.GlobalPolicy.EmailFileExtensions),
                discoverySource: FileSystemEntryDiscoverySource.Local,
                cancellationToken: request.CancellationToken);

            var discoveryServiceResponse = await _fileSystemDiscoveryService.GetFileSystemEntriesAsync(
                request.Reuse(discoveryRequestData));

            discoveryServiceResponse.ThrowIfFailedOrNull("Unable to get email files!");

            // Discovery can return entries that are not File instances, and these are skipped. The
            // result is materialised as a List because duplicates are removed from it further
            // down.
            var existingEmailFiles = discoveryServiceResponse.Data!
                .Where(entry => entry is File)
                .Cast<File>().ToList();

            // deleting duplicate file entries and files (except the favoured one)

            var duplicateSets = existingEmailFiles.GroupBy(item => item.Path,
                (path, files) =>
                {
                    // Sorting by descending Id means that when MaxBy meets equal keys it keeps the
                    // first one, which is the newest record. The ToList also lets Items be
                    // enumerated many times.
                    files = files.OrderByDescending(@file => @file.Id).ToList();

                    // Thirteen filters are tried from strictest to loosest, and the first that
                    // matches anything wins, so FavouredItem is never null for a non-empty group.
                    // Example: record 5 has a CloudId, is synched, is not deleted and has type
                    // None; record 7 has no CloudId but is FileSystemEntry and Continuous. Filters
                    // one and two match neither. Filter three matches record 5, so the synched
                    // cloud record beats the locally monitored one.
                    var set = new DuplicateSet<string, File>
                    {
                        Key = path,
                        FavouredItem = files.Where(@file =>
                                            @file.CloudId != null && !@file.DeletedAt.HasValue && @file.SynchedAt.HasValue &&
                                            @file.ManagedType == ManagedFileSystemEntryType.FileSystemEntry &&
                                            @file.MonitoringStatus == ManagedFileSystemEntryMonitoringStatus.Continuous)
                                        .MaxBy(@file => @file.SynchedAt)
                                    ?? files.Where(@file => @file.CloudId != null && !@file.DeletedAt.HasValue && @file.SynchedAt.HasValue && @file.ManagedType == ManagedFileSystemEntryType.FileSystemEntry)
                                        .MaxBy(@file => @file.SynchedAt)
                                    ?? files.Where(@file => @file.CloudId != null && !@file.DeletedAt.HasValue && @file.SynchedAt.HasValue)
                                        .MaxBy(@file => @file.SynchedAt)
                                    ?? files.Where(@file => @file.CloudId != null && !@file.DeletedAt.HasValue && @file.ManagedType == ManagedFileSystemEntryType.FileSystemEntry && @file.MonitoringStatus == ManagedFileSystemEntryMonitoringStatus.Continuous)
                                        .MaxBy(@file => @file.CloudId)
                                    ?? files.Where(@file => @file.CloudId != null && !@file.DeletedAt.HasValue && @file.ManagedType == ManagedFileSystemEntryType.FileSystemEntry)
                                        .MaxBy(@file => @file.CloudId)
                                    ?? files.Where(@file => @file.CloudId != null && !@file.DeletedAt.HasValue)
                                        .MaxBy(@file => @file.CloudId)
                                    ?? files.Where(@file => @file.CloudId != null && @file.ManagedType == ManagedFileSystemEntryType.FileSystemEntry && @file.MonitoringStatus == ManagedFileSystemEntryMonitoringStatus.Continuous)
                                        .MaxBy(@file => @file.CloudId)
                                    ?? files.Where(@file => @file.CloudId != null && @file.ManagedType == ManagedFileSystemEntryType.FileSystemEntry)
                                        .MaxBy(@file => @file.CloudId)
                                    ?? files.Where(@file => @file.CloudId != null)
                                        .MaxBy(@file => @file.CloudId)
                                    ?? files.Where(@file => !@file.DeletedAt.HasValue && @file.ManagedType == ManagedFileSystemEntryType.FileSystemEntry && @file.MonitoringStatus == ManagedFileSystemEntryMonitoringStatus.Continuous)
                                        .MaxBy(@file => @file.Id)
                                    ?? files.Where(@file => !@file.DeletedAt.HasValue && @file.ManagedType == ManagedFileSystemEntryType.FileSystemEntry)
                                        .MaxBy(@file => @file.Id)
                                    ?? files.Where(@file => !@file.DeletedAt.HasValue)
                                        .MaxBy(@file => @file.Id)
                                    ?? files.MaxBy(@file => @file.Id),

                        Items = files
                    };

                    return set;
                });

            
            // Only paths with more than one record are processed. GroupBy buffers its source when
            // enumeration starts, so removing items from existingEmailFiles inside this loop does
            // not disturb the grouping.
            foreach (var duplicateSet in duplicateSets.Where(item => item.Items.Count() > 1))
            {
                // The debug output lists every record for the path and labels each one favoured or
                // to be deleted.
                Logger.LogDebug("Duplicate email files found for the path: {Key}\n\t\t{DuplicateSet}",
                    duplicateSet.Key,
                    string.Join("\n\t\t", duplicateSet.Items.Select(item => $"{item} ({(item == duplicateSet.FavouredItem ? "favoured" : "to be deleted")})")));

                // The favoured record takes on the FileSystemEntry type if any duplicate had it,
                // so merging does not lose that state.
                if (duplicateSet.Items.Any(item => item.ManagedType == ManagedFileSystemEntryType.FileSystemEntry))
                {
                    duplicateSet.FavouredItem.ManagedType = ManagedFileSystemEntryType.FileSystemEntry;
                }

                // The same applies to Continuous monitoring: if any record in the group was
                // monitored continuously, the favoured one becomes so too.
                if (duplicateSet.Items.Any(item => item.MonitoringStatus == ManagedFileSystemEntryMonitoringStatus.Continuous))
                {
                    duplicateSet.FavouredItem.MonitoringStatus = ManagedFileSystemEntryMonitoringStatus.Continuous;
                }

                foreach (var duplicateFile in duplicateSet.Items.Except(new[] { duplicateSet.FavouredItem }))
                {
                    // The fourth argument is true only when the duplicate's CloudId differs from
                    // the favoured record's CloudId, and the reason text says which of the two
                    // cases applies.
                    var deleteRequestData = Context.MessageFactory.CreateDeleteRequest(this, duplicateFile, true, duplicateFile.CloudId != duplicateSet.FavouredItem.CloudId, duplicateFile.CloudId == duplicateSet.FavouredItem.CloudId ? "The file has the same CloudId as the favoured file" : "The file has a different CloudId than the favoured file");

                    await _fileSystemCloudService.DeleteFileAsync(deleteRequestData);

                    // The deleted duplicate leaves the working list, so it is neither reconciled
                    // below nor returned.
                    existingEmailFiles.Remove(duplicateFile);
                }
            }

            // deleting invalid files

            if (existingEmailFiles.Any())
            {
                foreach (var emailFile in existingEmailFiles)
                {
                    // reset orphan files

                    if (!Context.Configuration.GlobalPolicy.EmailFileExtensions.Any(filterExtension => string.Equals(filterExtension, emailFile.Extension, StringComparison.OrdinalIgnoreCase)))
                    {
                        // A record whose extension is no longer in EmailFileExtensions (compared
                        // case-insensitively) is only reset to None. It is not deleted, and it can
                        // still be returned.
                        emailFile.ManagedType = ManagedFileSystemEntryType.None;
                    }

                    // Only records not already marked deleted are checked here. A record is marked
                    // deleted when its file is missing or when its path contains any exclusion
                    // keyword, using a case-sensitive substring match.
                    if (emailFile.DeletedAt == null && (!emailFile.Exists() || Context.Runtime.DirectoryExclusionKeywords.Any(exclusion => emailFile.Path.Contains(exclusion))))
                    {
                        // DateTime.Now stores local time, not UTC.
                        emailFile.DeletedAt = DateTime.Now;

                        // The third argument is true only for records that were never synched, and
                        // the fourth is always true. The reason text names either the missing file
                        // or the first matching exclusion keyword.
                        var deleteRequestData = Context.MessageFactory.CreateDeleteRequest(this, emailFile, emailFile.SynchedAt == null, true, !emailFile.Exists() ? "The file doesn't exists physically anymore" : $"The file is in an excluded directory: {Context.Runtime.DirectoryExclusionKeywords.FirstOrDefault(exclusion => emailFile.Path.Contains(exclusion))}");

                        await _fileSystemCloudService.DeleteFileAsync(deleteRequestData);

                        // The record is now marked deleted, so it skips the revival check and is
                        // left out of the result.
                        continue;
                    }

                    // A record marked deleted whose file exists again outside the excluded
                    // directories is revived.
                    if (emailFile.DeletedAt != null && emailFile.Exists() && !Context.Runtime.DirectoryExclusionKeywords.Any(exclusion => emailFile.Path.Contains(exclusion)))
                    {
                        emailFile.DeletedAt = null;
                    }
                }

                // update existing files

                var updateFileSystemEntriesServiceResponse = await _fileSystemDiscoveryService.UpdateLocalFileSystemEntriesAsync(request.Reuse(existingEmailFiles.Where(item => item.CloudId != null)));

                // Records without a CloudId are not sent for update but can still be returned. A
                // failed or null update response throws here.
                updateFileSystemEntriesServiceResponse.ThrowIfFailedOrNull("Invalid response!");
            }

            // The filter is lazy over the working list, so records marked deleted in the loop
            // above are excluded whenever the caller enumerates the result.
            return existingEmailFiles.Where(entry => entry.DeletedAt == null);
        });
    }

    #endregion
}
