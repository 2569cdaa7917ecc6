/*
 * Lists the files and folders under a requested location using the MFT-based ExtensionSearchResult
 * search and returns them as FileSystemInfo objects. GetFiles adds a trailing backslash to the
 * path, takes the drive letter from it, and passes any include list of extensions to the search.
 * The path, name, excluded-extension and size filters and an existence check are then applied in
 * memory. If the requested folder's own entry was found, it is moved to the front of the list. Any
 * error is logged at debug level and yields an empty sequence.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.FileSystem.Component.PhysicalFileSystemDiscoverer
{
    public class MftFileSystemDiscoverer : ComponentBase<IFileSystemContext>, IPhysicalFileSystemDiscoverer
    {
        public MftFileSystemDiscoverer(ILifetimeScope scope) : base(scope)
        {
        }

        /// <inheritdoc />
        public Task<IEnumerable<FileSystemInfo>> DiscoverAsFileSystemInfoAsync(IFileSystemDiscoveryRequestData fileSystemDiscoveryRequestData)
        {
            // GetFiles runs to completion before AsTaskResult is called, so the whole search and
            // filtering happen on the calling thread.
            return GetFiles(fileSystemDiscoveryRequestData).AsTaskResult();
        }

        private IEnumerable<FileSystemInfo> GetFiles(IFileSystemDiscoveryRequestData fileSystemDiscoveryRequestData)
        {
            try
            {
                string path = fileSystemDiscoveryRequestData.Location.Path;
                List<string>? extensions = null;
                // The trailing backslash marks the search path as a folder, for example "C:\Data"
                // becomes "C:\Data\". The trimmed form is used again below to find the folder's
                // own entry.
                if (!path.EndsWith("\\"))
                {
                    path = path + "\\";
                }
                // Only the drive letter is passed to the search, for example 'C' for "C:\Data\". A
                // rootless path throws here, and the catch turns that into an empty result.
                char c = Path.GetPathRoot(path)[0];

                var isNameFilteringRequested = fileSystemDiscoveryRequestData.NameFilter?.Value is not null && fileSystemDiscoveryRequestData.NameFilter.Value.Any();
                var isExtensionFilteringRequested = fileSystemDiscoveryRequestData.ExtensionFilter?.Value is not null && fileSystemDiscoveryRequestData.ExtensionFilter.Value.Any();
                // A missing size filter, or a value of zero or less, turns size filtering off.
                var isSizeFilteringRequested = (fileSystemDiscoveryRequestData.SizeFilter?.Value ?? 0) > 0;
                var isPathFilteringRequested = fileSystemDiscoveryRequestData.PathFilter?.Value is not null && fileSystemDiscoveryRequestData.PathFilter.Value.Any();
                var isExtensionExclusionRequested = isExtensionFilteringRequested && fileSystemDiscoveryRequestData.ExtensionFilter.Mode == FilterMode.BlackList;
                // Any mode other than BlackList, not only WhiteList, makes the extension filter an
                // include list that is handed to the search.
                if (isExtensionFilteringRequested && !isExtensionExclusionRequested)
                {
                    extensions = fileSystemDiscoveryRequestData.ExtensionFilter.Value.ToList();
                }

                // A null extension list means no extension filtering, so every entry is returned;
                // an excluding extension filter is applied to the found files below.
                var searchResult = ExtensionSearchResult.SearchExtension(c, extensions, path, true);

                // On a search error, nothing is returned, not even entries found before the error.
                if (searchResult.error)
                {
                    Logger.LogDebug("Error occured while searching! Description {SearchResultErrorDescription}", searchResult.ErrorDescription);
                    return Enumerable.Empty<FileSystemInfo>();
                }

                // The entries are kept by exact path match, ignoring case, by the name, excluded
                // extension and size filters, which apply to files only, and by still existing on
                // disk. The extension is matched as the search matches it, without its dot and case.
                if (isNameFilteringRequested || isExtensionExclusionRequested || isSizeFilteringRequested || isPathFilteringRequested)
                {
                    // With WhiteList mode, a file is kept only if its Name equals one of the
                    // names; with any other mode, a matching file is dropped. For size,
                    // LowerBoundary with 1024 keeps files of 1024 bytes or more, and any other
                    // boundary type keeps files of 1024 bytes or fewer. The existence check runs
                    // only when at least one filter was requested.
                    var result = searchResult.Files.Where(item =>
                    (!isPathFilteringRequested || fileSystemDiscoveryRequestData.PathFilter.Value.Any(f => string.Equals(f, item.FullName, StringComparison.OrdinalIgnoreCase)))
                    && ((item.Attributes & FileAttributes.Directory) != 0
                        || !(isNameFilteringRequested && fileSystemDiscoveryRequestData.NameFilter.Value.Any(name => string.Equals(name, item.Name, StringComparison.InvariantCultureIgnoreCase)) != (fileSystemDiscoveryRequestData.NameFilter.Mode == FilterMode.WhiteList))
                        && !(isExtensionExclusionRequested && fileSystemDiscoveryRequestData.ExtensionFilter.Value.Any(extension => string.Equals(extension.TrimStart('.'), item.Extension.TrimStart('.'), StringComparison.InvariantCultureIgnoreCase)))
                        && !(isSizeFilteringRequested && !(fileSystemDiscoveryRequestData.SizeFilter.BoundaryType == FilterNumericBoundaryType.LowerBoundary
                            ? item.Length >= (ulong)fileSystemDiscoveryRequestData.SizeFilter.Value
                            : item.Length <= (ulong)fileSystemDiscoveryRequestData.SizeFilter.Value)))
                        ).Where(item => Directory.Exists(item.FullName) || File.Exists(item.FullName)).ToList();

                    // The filtered list replaces the search result's list, so the reordering and
                    // count below see only the kept entries.
                    searchResult.Files = result;
                }

                // The folder's own entry is matched by ordinal, case-sensitive comparison with the
                // path minus its trailing backslash. A request whose case differs from the found
                // name therefore leaves the order unchanged.
                if (searchResult.Files.Any(op => op.FullName == path.TrimEnd('\\')))
                {
                    var objres = searchResult.Files.FirstOrDefault(op => op.FullName == path.TrimEnd('\\'));
                    searchResult.Files.Remove(objres!);
                    searchResult.Files.Insert(0, objres!);
                }

                Logger.LogDebug("{SearchResultFilesCount} file found in path : {path}", searchResult.Files.Count, path);
                return searchResult.Files;
            }
            catch (Exception ee)
            {
                // Every exception, including one from the filters or the existence checks, is
                // logged at debug level only.
                Logger.LogDebug(ee.ToString());
                return Enumerable.Empty<FileSystemInfo>();
            }
        }
    }
}
