/*
 * Searches local volumes for files with given extensions and returns their full paths. The array
 * overload picks volumes, builds one extension filter, and for each drive asks a discoverer chosen
 * by GetPhysicalFileSystemDiscoverer. It then drops paths containing any runtime exclusion
 * keyword. The single-extension overload wraps its argument in a one-element array and delegates.
 * GetPhysicalVolumeLetters separately lists first letters of fixed volumes reported by the disk
 * manager.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.FileSystem.Component.DiskManager;
using Sytetor.Backup.Desktop.FileSystem.Component.PhysicalFileSystemDiscoverer;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using System.IO;

namespace Sytetor.Backup.Desktop.FileSystem.Component.FileSystemSearcher
{
    public class DefaultFileSystemSearchProvider : ComponentBase<IFileSystemContext>, IFileSystemSearchProvider
    {
        private readonly IDiskManager _diskManager;
        private readonly IPhysicalFileSystemDiscoverer _physicalFileSystemDiscoverer;

        public DefaultFileSystemSearchProvider
            (
                ILifetimeScope lifetimeScope,
                IDiskManager diskManager,
                IPhysicalFileSystemDiscoverer physicalFileSystemDiscoverer
            )
            : base(lifetimeScope)
        {
            _diskManager = diskManager;
            _physicalFileSystemDiscoverer = physicalFileSystemDiscoverer;
        }

        /// <summary>
        /// Resolves MftFileSystemDiscoverer from the service scope only on Windows when the
        /// configured provider name contains "mft" in any letter case, such as "MFT"; otherwise it
        /// returns the injected discoverer.
        /// </summary>
        private IPhysicalFileSystemDiscoverer GetPhysicalFileSystemDiscoverer()
        {
            // The mft file system discoverer is only supported on Windows.
            if (Context.Runtime.CurrentPlatform != Platform.Windows || Context.Runtime.Configuration.PreferredFileSystemSearchProvider.ToLower().IndexOf("mft") <= -1)
            {
                return _physicalFileSystemDiscoverer;
            }

            var discoverer =
                Context
                    .Services
                    .ServiceScope
                    .Resolve<MftFileSystemDiscoverer>();

            return discoverer;
        }

        public virtual async Task<IEnumerable<string>> FindFilesByExtensionAsync(string extension, char? volumeLetter = null, CancellationToken cancellationToken = default)
        {
            return await FindFilesByExtensionAsync(new string[] { extension }, volumeLetter, cancellationToken);
        }

        public virtual async Task<IEnumerable<string>> FindFilesByExtensionAsync(string[] extensions, char? volumeLetter = null, CancellationToken cancellationToken = default)
        {
            var startDate = DateTime.Now;

            // On Mac the volume letter is ignored and a single data volume is used. Elsewhere a
            // null letter keeps every drive, and a letter is compared case-insensitively with the
            // drive name's first character, so 'c' matches "C:\".
            var volumes =
                (Context.Runtime.CurrentPlatform == Platform.Mac)
                ? new[] { new DriveInfo("/System/Volumes/Data") }
                : DriveInfo.GetDrives()
                .Where(drive => volumeLetter is null || char.ToLowerInvariant(drive.Name[0]) == char.ToLowerInvariant(volumeLetter.Value))
            ;

            var drives = volumes.ToList();
            var searchTitle = $"search by file extension(s): {string.Join(", ", extensions)} in {string.Join(", ", drives.Select(drive => drive.Name))}";

            // A letter such as 'x' with no matching drive leaves the list empty, so a warning is
            // logged and an empty array is returned without any discovery.
            if (!drives.Any())
            {
                Logger.LogWarning("{searchTitle} request was denied. Specified volume not found! {volumeLetter}:\\", searchTitle, char.ToUpperInvariant(volumeLetter!.Value));

                return Array.Empty<string>();
            }

            Logger.LogDebug("Starting {searchTitle}", searchTitle);

            // Built once and shared by every drive's request; FilterMode.In selects entries whose
            // extension is in the list.
            var extensionFilter = Context
                    .ObjectFactory
                    .CreateExtensionFilter("Search by extension filter", FilterMode.In, extensions)
            ;

            var foundFiles = new List<FileSystemInfo>();
            foreach (var driveInfo in drives)
            {
                // Cancellation is checked only between drives, so results from drives already
                // searched are still returned; the token also travels inside each request.
                if (cancellationToken.IsCancellationRequested) break;

                Logger.LogDebug("Discovering drive {DriveInfoName} as a subprocess of {searchTitle}", driveInfo.Name, searchTitle);
                var discoveryRequestData = Context.ObjectFactory.CreateFileSystemEntryReference(driveInfo.RootDirectory.FullName, Context.Runtime.CurrentPlatform);
                var requestData = Context.MessageFactory.CreateDiscoveryRequestData(discoveryRequestData, FileSystemEntryType.File, extensionFilter: extensionFilter, discoverySource: FileSystemEntryDiscoverySource.Physical, cancellationToken: cancellationToken);
                // The discoverer is chosen again for every drive, so configuration is read on each
                // iteration.
                var discoveryResponse = await GetPhysicalFileSystemDiscoverer().DiscoverAsFileSystemInfoAsync(requestData);
                // Exclusion is a plain substring test on the full path: a keyword "Temp" drops
                // "C:\Temp\a.txt". ToList materializes the result so the count and AddRange below
                // do not re-run the filter.
                discoveryResponse = discoveryResponse.Where(item => !Context.Runtime.DirectoryExclusionKeywords.Any(exclusion => item.FullName.Contains(exclusion))).ToList();
                foundFiles.AddRange(discoveryResponse);
                Logger.LogDebug("{discoveryResponseCount} files found in drive {driveInfoName} for partial {searchTitle}", discoveryResponse.Count(), driveInfo.Name, searchTitle);
            }

            // Elapsed time is measured as the wall-clock difference from startDate.
            Logger.LogWarning("{searchTitle} took: {timeSpan}, {foundFilesCount} files found.", searchTitle, DateTime.Now - startDate, foundFiles.Count());

            // Paths are projected lazily from the collected list, and duplicates are kept.
            return foundFiles.Select(file => file.FullName);
        }

        /// <summary>
        /// Keeps only volumes of type Fixed with a non-blank drive letter and yields the first
        /// character of each letter string.
        /// </summary>
        protected IEnumerable<char> GetPhysicalVolumeLetters()
        {
            return
                _diskManager
                    .GetDisks()
                    .ToList()
                    .SelectMany(disk =>
                        disk
                            .Volumes
                            .Where(volume => volume.LogicalDiskDriveType == System.IO.DriveType.Fixed && !string.IsNullOrWhiteSpace(volume.DriveLetter)))
                    .Select(volume => volume.DriveLetter[0]);
        }
    }
}
