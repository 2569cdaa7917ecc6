/*
 * Lists the files and folders under a requested location by running an extension search over the
 * location's drive, then narrowing the result with the request's filters. The path is first given
 * a trailing backslash and its drive letter is taken from it. An allowing extension filter is
 * passed into the search; name, path, size and excluding extension filters are applied afterwards
 * to the returned entries. When any filter was applied, entries no longer on disk are dropped, and
 * the entry for the location itself is moved to the front. Search errors and exceptions are logged
 * at debug level and give an empty result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using FileInfo = System.IO.FileInfo;
using FileSystemInfo = System.IO.FileSystemInfo;

namespace Sytetor.Backup.Desktop.FileSystem.Component.PhysicalFileSystemDiscoverer
{
    public class MftFileSystemDiscoverer : ComponentBase<IFileSystemContext>, IPhysicalFileSystemDiscoverer
    {

        public MftFileSystemDiscoverer(ILifetimeScope scope) : base(scope)
        {
        }

        /// <summary>
        /// GetFiles is an ordinary method, not an iterator, so the whole search and filtering
        /// finish before the task is created, on the caller's thread.
        /// </summary>
        public Task<IEnumerable<FileSystemInfo>> DiscoverAsFileSystemInfoAsync(IFileSystemDiscoveryRequestData fileSystemDiscoveryRequestData)
        {
            return GetFiles(fileSystemDiscoveryRequestData).AsTaskResult();
        }

        private IEnumerable<FileSystemInfo> GetFiles(IFileSystemDiscoveryRequestData fileSystemDiscoveryRequestData)
        {
            try
            {
                var path =fileSystemDiscoveryRequestData.Location.Path;
                List<string>? extensionFilter = null;
                // Ensures a trailing separator, so "C:\Data" and "C:\Data\" give the same search
                // path, and the root entry's name can later be recovered with TrimEnd.
                if (!path.EndsWith(@"\"))
                {
                    path += @"\";
                }

                // Takes the first character of the root, so "C:\Data\" gives 'C'.
                var driveLetter = Path.GetPathRoot(path)[0];

                var isNameFilteringRequested = fileSystemDiscoveryRequestData.NameFilter?.Value != null && fileSystemDiscoveryRequestData.NameFilter.Value.Any();
                var isExtensionFilteringRequested = fileSystemDiscoveryRequestData.ExtensionFilter?.Value != null && fileSystemDiscoveryRequestData.ExtensionFilter.Value.Any();
                // A size limit of zero or less, or no size filter, turns size filtering off.
                var isSizeFilteringRequested = (fileSystemDiscoveryRequestData.SizeFilter?.Value ?? 0) > 0;
                var isPathFilteringRequested = fileSystemDiscoveryRequestData.PathFilter?.Value != null && fileSystemDiscoveryRequestData.PathFilter.Value.Any();
                // Only an extension filter in black-list mode excludes; any other mode allows, and
                // its extensions go to the search itself.
                var isExtensionExclusionRequested = isExtensionFilteringRequested && fileSystemDiscoveryRequestData.ExtensionFilter.Mode == FilterMode.BlackList;

                if (isExtensionFilteringRequested && !isExtensionExclusionRequested)
                {
                    extensionFilter = fileSystemDiscoveryRequestData.ExtensionFilter.Value.ToList();
                }

                // A null extension filter is passed when none is requested or when it excludes; an
                // excluding one is applied to the found files below.
                var searchResult = ExtensionSearchResult.SearchExtension(driveLetter, extensionFilter, path, true);

                // On a search error the caller gets an empty sequence, the same as when nothing
                // matches.
                if (searchResult.error)
                {
                    Logger.LogDebug("Error occured while searching! Description {SearchResultErrorDescription}",
                        searchResult.ErrorDescription);
                    return Enumerable.Empty<FileSystemInfo>();
                }

                if (isNameFilteringRequested || isExtensionExclusionRequested || isSizeFilteringRequested || isPathFilteringRequested)
                {
                    var filtered = searchResult.Files.Where(item =>
                    {
                        var shouldBeIncluded = true;

                        // The path filter keeps only entries whose full name equals one of the
                        // listed paths, ignoring case; it applies to folders as well as files.
                        if (isPathFilteringRequested)
                        {
                            if (fileSystemDiscoveryRequestData.PathFilter!.Value!.Any(d =>
                                    string.Equals(d, item.FullName, StringComparison.OrdinalIgnoreCase)))
                            {
                                shouldBeIncluded = true;
                            }
                            else
                            {
                                return false;
                            }
                        }

                        // Name, excluded extension and size filters apply to files only; the
                        // extension is matched as the search matches it, without its dot and case.
                        if ((item.Attributes & FileAttributes.Directory) == 0)
                        {
                            // An entry is dropped when a name filter is set and "name matches"
                            // differs from "mode is white-list": in white-list mode an unlisted
                            // name gives true != true? no, false != true, so it is excluded. A
                            // listed extension excludes the file. For size, a lower boundary keeps
                            // Length >= limit, any other boundary keeps Length <= limit; with
                            // limit 1024 as a lower boundary, a 500-byte file is dropped.
                            shouldBeIncluded =
                                !(isNameFilteringRequested && fileSystemDiscoveryRequestData.NameFilter!.Value!.Any(name => string.Equals(name, item.Name, StringComparison.InvariantCultureIgnoreCase)) != (fileSystemDiscoveryRequestData.NameFilter.Mode == FilterMode.WhiteList))
                                && !(isExtensionExclusionRequested && fileSystemDiscoveryRequestData.ExtensionFilter!.Value!.Any(extension => string.Equals(extension.TrimStart('.'), item.Extension.TrimStart('.'), StringComparison.InvariantCultureIgnoreCase)))
                                && !(isSizeFilteringRequested && !(fileSystemDiscoveryRequestData.SizeFilter!.BoundaryType == FilterNumericBoundaryType.LowerBoundary
                                    ? item.Length >= (ulong)fileSystemDiscoveryRequestData.SizeFilter.Value
                                    : item.Length <= (ulong)fileSystemDiscoveryRequestData.SizeFilter.Value));
                        }

                        return shouldBeIncluded;
                    }).Where(item => Directory.Exists(item.FullName) || System.IO.File.Exists(item.FullName)).ToList();

                    searchResult.Files = filtered;
                }

                // Looks for the entry whose full name is the location without its trailing
                // backslash, e.g. "C:\Data" for "C:\Data\", and moves it to index 0 so the root
                // folder comes first.
                if (searchResult.Files.Any(op => op.FullName == path.TrimEnd('\\')))
                {
                    var item = searchResult.Files.FirstOrDefault(op => op.FullName == path.TrimEnd('\\'))!;
                    searchResult.Files.Remove(item);

                    searchResult.Files.Insert(0, item);
                }
                
                Logger.LogDebug("{SearchResultFilesCount} file found in path : {path}", searchResult.Files.Count, path);
                return searchResult.Files;
            }
            catch (Exception e)
            {
                // Any exception, including a path with no root, is logged at debug level and
                // turned into an empty result.
                Logger.LogDebug(e.ToString());
                return Enumerable.Empty<FileSystemInfo>();
            }
        }
    }
}
