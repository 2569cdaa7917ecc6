/*
 * Finds files whose extension is on a whitelist and returns their full paths. For each selected
 * drive it asks a file system discoverer for indexed files under the drive root, drops paths
 * containing any configured exclusion keyword, and joins the results. Which drives are searched
 * depends on the platform: macOS gets one fixed data volume, and other platforms get every drive
 * or only the one matching the requested letter. The discoverer is chosen again on every drive
 * pass from the platform and the preferred provider setting. Subclasses can get fixed volume
 * letters from the disk manager through a protected helper.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.FileSystem.Component.DiskManager;
using Sytetor.Backup.Desktop.FileSystem.Component.PhysicalFileSystemDiscoverer;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.DiskManager;

namespace Sytetor.Backup.Desktop.FileSystem.Component.FileSystemSearcher;

public class DefaultFileSystemSearchProvider : ComponentBase<IFileSystemContext>, IFileSystemSearchProvider
{
    private readonly IDiskManager _diskManager;
    private readonly IPhysicalFileSystemDiscoverer _physicalFileSystemDiscoverer;

    public DefaultFileSystemSearchProvider(ILifetimeScope lifetimeScope, IDiskManager diskManager, IPhysicalFileSystemDiscoverer physicalFileSystemDiscoverer) : base(lifetimeScope)
    {
        _diskManager = diskManager;
        _physicalFileSystemDiscoverer = physicalFileSystemDiscoverer;
    }

    /// <summary>
    /// Returns the resolved MFT discoverer only on Windows when the preferred provider setting
    /// contains "mft" in any case. For example, "MFT" lowercases to "mft" and IndexOf returns 0.
    /// "Default" gives -1, so the injected discoverer is used.
    /// </summary>
    private IPhysicalFileSystemDiscoverer GetPhysicalFileSystemDiscoverer()
    {
        if (Context.Runtime.CurrentPlatform != Platform.Windows ||
            Context.Runtime.Configuration.PreferredFileSystemSearchProvider.ToLower().IndexOf("mft") <= -1)
            return _physicalFileSystemDiscoverer;

        return Context.Services.ServiceScope.Resolve<MftFileSystemDiscoverer>();
    }

    /// <summary>
    /// Searches on disk and discover one or more files by extension and returns full path
    /// </summary>
    public virtual async Task<IEnumerable<string>> FindFilesByExtensionAsync(string extension, char? volumeLetter = null,
        CancellationToken cancellationToken = new())
    {
        // Wraps the single extension in a one-element array and passes the token on unchanged.
        return await FindFilesByExtensionAsync(new []{extension}, volumeLetter, cancellationToken);
    }

    /// <summary>
    /// Searches on disk and discover one or more files by extension and returns full path
    /// </summary>
    public virtual async Task<IEnumerable<string>> FindFilesByExtensionAsync(string[] extensions, char? volumeLetter = null, CancellationToken cancellationToken = new())
    {
        // Start time for the elapsed duration logged when the search ends.
        var startDate = DateTime.Now;

        List<DriveInfo> logicalDriveInfoList;

        if (Context.Runtime.CurrentPlatform != Platform.MacOs)
        {
           
            // Compares the first character of the drive name with the requested letter, ignoring
            // case. For example, drive "C:\" yields 'C', which matches a request for 'c'. A null
            // letter keeps every drive.
            logicalDriveInfoList = DriveInfo.GetDrives().Where(drive =>
                volumeLetter == null ||
                char.ToLowerInvariant(drive.Name[..1][0]) == char.ToLowerInvariant(volumeLetter.Value)
            ).ToList();
        }
        else
        {
            // On macOS only this data volume is searched, whatever volumeLetter holds.
            logicalDriveInfoList = new []{"/System/Volumes/Data"}.Select(path=> new DriveInfo(path)).ToList();
        }
        
        var searchTitle = $"search by file extension(s): {string.Join(", ", extensions)} in {string.Join(", ", logicalDriveInfoList.Select(drive => drive.Name))}";

        // An empty drive list ends the search with an empty result before any discovery runs.
        if (!logicalDriveInfoList.Any())
        {
            Logger.LogWarning("{searchTitle} request was denied. Specified volume not found! {volumeLetter}:\\", searchTitle, char.ToUpperInvariant(volumeLetter!.Value));
            return Array.Empty<string>();
        }

        Logger.LogDebug("Starting {searchTitle}", searchTitle);

        // A single whitelist filter is built and reused for every drive.
        var extensionFilter = Context.ObjectFactory.CreateExtensionFilter("Search by extension filter",
            Interoperability.Base.Filter.FilterMode.WhiteList, extensions);

        var foundFiles = new List<FileSystemInfo>();

        foreach (var driveInfo in logicalDriveInfoList)
        {
            // Cancellation is only checked between drives, so files from drives already searched
            // are still returned.
            if (cancellationToken.IsCancellationRequested)
                break;

            Logger.LogDebug("Discovering drive {DriveInfoName} as a subprocess of {searchTitle}", driveInfo.Name,
                searchTitle);
            // Requests files only, read from the index source and recursing below the drive root.
            var discoveryRequest = Context.MessageFactory.CreateDiscoveryRequestData(
                Context.ObjectFactory.CreateFileSystemEntryReference(driveInfo.RootDirectory.FullName,
                    Context.Runtime.CurrentPlatform),
                entryType: FileSystemEntryType.File,
                fileExtensionFilter: extensionFilter,
                discoverySource: FileSystemEntryDiscoverySource.Index,
                includeSubEntries: true,
                cancellationToken: cancellationToken);

            var discoverResponse = await GetPhysicalFileSystemDiscoverer()
                .DiscoverAsFileSystemInfoAsync(discoveryRequest);

            // Uses plain substring matching. A keyword "Temp" removes "C:\Users\x\Temp\a.txt" but
            // keeps "...\temp\..." because Contains is case-sensitive. ToList materialises the
            // sequence once, so the Count in the next log does not enumerate it again.
            discoverResponse = discoverResponse.Where(item =>
                !Context.Runtime.DirectoryExclusionKeywords.Any(exclusion => item.FullName.Contains(exclusion))).ToList();
            foundFiles.AddRange(discoverResponse);
            
            Logger.LogDebug("{discoveryResponseCount} files found in drive {driveInfoName} for partial {searchTitle}", discoverResponse.Count(), driveInfo.Name, searchTitle);
        }

        Logger.LogWarning("{searchTitle} took: {timeSpan}, {foundFilesCount} files found.", searchTitle,
            DateTime.Now - startDate, foundFiles.Count());
        // Projects the collected entries to full paths lazily, over the accumulated list.
        return foundFiles.Select(file => file.FullName);
    }

    /// <summary>
    /// Yields the first character of each fixed volume's drive letter across all disks. Volumes
    /// with a blank letter are skipped.
    /// </summary>
    protected IEnumerable<char> GetPhysicalVolumeLetters()
    {
        return _diskManager.GetDisks().ToList()
            .SelectMany(disk => disk.Volumes
                .Where(volume => volume.LogicalDiskDriveType == DriveType.Fixed && !string.IsNullOrWhiteSpace(volume.DriveLetter)))
            .Select(volume => volume.DriveLetter[0]);
    }
}
