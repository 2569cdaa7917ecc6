/*
 * Enumerates physical files and folders for a discovery request and returns them as FileSystemInfo
 * objects. DiscoverAsFileSystemInfoAsync checks whether the requested location is a file, a folder
 * or neither, and sends folders to the private walker. The walker either turns the request's path
 * filter list into entries or recurses through the tree with a local iterator function. That
 * iterator applies name, extension and size filters to files and reports failures through a
 * callback, which logs them and records failing directories on the request. The request's
 * cancellation token is checked before each step, so a cancelled walk ends early with only the
 * entries found so far.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using File = System.IO.File;

namespace Sytetor.Backup.Desktop.FileSystem.Component.PhysicalFileSystemDiscoverer;
public class PhysicalFileSystemDiscoverer
        : ComponentBase<IFileSystemContext>,
        IPhysicalFileSystemDiscoverer
{
    public PhysicalFileSystemDiscoverer(ILifetimeScope lifetimeScope)
        : base(lifetimeScope)
    {
    }

    public Task<IEnumerable<FileSystemInfo>> DiscoverAsFileSystemInfoAsync(IFileSystemDiscoveryRequestData fileSystemDiscoveryRequestData)
    {
        // The whole walk runs synchronously inside Task.FromResult, and ToArray forces it to
        // finish before the task is returned. Logging and InaccessibleDirectories updates are
        // therefore complete when the caller awaits. A path that is neither a file nor a folder
        // gives an empty result rather than an error.
        return Task.FromResult(
            File.Exists(fileSystemDiscoveryRequestData.Location.Path) ?
                new FileSystemInfo[] { GetFileSystemInfoFromEnsuredFileReference(fileSystemDiscoveryRequestData.Location) }.AsEnumerable() :
                (Directory.Exists(fileSystemDiscoveryRequestData.Location.Path) ?
                    FindPhysicalFileSystemEntriesFromEnsuredFolderReference(fileSystemDiscoveryRequestData, fileSystemDiscoveryRequestData.CancellationToken).ToArray().AsEnumerable()
                    : Array.Empty<FileSystemInfo>()));
    }

    /* Privates */
    private FileSystemInfo GetFileSystemInfoFromEnsuredFileReference(FileSystemEntryReference reference)
    {
        // The reference's Path is rewritten by FixFilePathCasing before the reference is handed to
        // GetPhysicalFileSystemEntry.
        reference.Path = reference.Path.FixFilePathCasing();

        return reference.GetPhysicalFileSystemEntry();
    }
    /// <summary>
    /// The location folder itself comes first when Folder is requested, followed by either the path
    /// filter entries or the recursive walk. Path filter entries bypass the name, extension, size
    /// and entry-type checks.
    /// </summary>
    private IEnumerable<FileSystemInfo> FindPhysicalFileSystemEntriesFromEnsuredFolderReference
        (
            IFileSystemEntryFilterOptions fileSystemDiscoveryRequestData,
            CancellationToken cancellationToken = default
        )
    {
        // A filter counts as requested only when it carries a value: a non-empty list for name and
        // extension, and a size above zero. For example, a null SizeFilter or a Value of 0
        // disables size filtering.
        bool
            isNameFilteringRequested = fileSystemDiscoveryRequestData.NameFilter?.Value != null && fileSystemDiscoveryRequestData.NameFilter.Value.Any(),
            isExtensionFilteringRequested = fileSystemDiscoveryRequestData.ExtensionFilter?.Value != null && fileSystemDiscoveryRequestData.ExtensionFilter.Value.Any(),
            isSizeFilteringRequested = (fileSystemDiscoveryRequestData.SizeFilter?.Value ?? 0) > 0;

        var recursivePath = new DirectoryInfo(fileSystemDiscoveryRequestData.Location.Path.FixFilePathCasing());

        // Existing directories from the path filter come first, then existing files; paths that
        // exist as neither are dropped without any report.
        IEnumerable<FileSystemInfo> physicalFileSystemEntities =
            fileSystemDiscoveryRequestData.PathFilter?.Value != null && fileSystemDiscoveryRequestData.PathFilter.Value.Any() ?
            fileSystemDiscoveryRequestData.PathFilter.Value.Where(Directory.Exists).Select<string, FileSystemInfo>(path => new DirectoryInfo(path))
            .Union(fileSystemDiscoveryRequestData.PathFilter.Value.Where(File.Exists).Select(path => new FileInfo(path)))
            :
            IterateOverEntriesRecursivelyUsingStack(
            recursivePath.FullName,
            (fileSystemDiscoveryRequestData.EntryType & FileSystemEntryType.File) != default,
            (fileSystemDiscoveryRequestData.EntryType & FileSystemEntryType.Folder) != default,
            fileSystemDiscoveryRequestData.IncludeSubEntries,
            (path, fileSystemInfo, exception) =>
            {
                // Only the recursion's catch passes a DirectoryInfo. The file loop's catch passes
                // a FileInfo or null and so always lands in the else branch. Directory failures
                // record the path first; access denials are then logged without exception details,
                // and other directory failures are logged with them.
                if (fileSystemInfo is DirectoryInfo)
                {
                    (fileSystemDiscoveryRequestData as IFileSystemDiscoveryRequestData)?.InaccessibleDirectories.Add(path);

                    if (exception is UnauthorizedAccessException)
                    {
                        Logger.LogError($"Unable to discover inaccessible directory: '{path}'");

                        return;
                    }

                    Logger.LogError(exception, $"Unable to discover directory: '{path}'");
                }
                else
                {
                    Logger.LogError(exception, $"Filesystem entry is excluded from discovery as of an unhandled exception! Path: '{path}'");
                }
            });

        using var physicalFileSystemEntityEnumerator = physicalFileSystemEntities.GetEnumerator();

        // The root folder is produced before any enumeration starts, whether or not a path filter
        // is used.
        if ((fileSystemDiscoveryRequestData.EntryType & FileSystemEntryType.Folder) == FileSystemEntryType.Folder)
        {
            yield return recursivePath;
        }

        // Cancellation stops the output silently, leaving the entries returned so far as the
        // result.
        while (!cancellationToken.IsCancellationRequested && physicalFileSystemEntityEnumerator.MoveNext())
        {
            yield return physicalFileSystemEntityEnumerator.Current;
        }

        // It descends by calling itself for each subdirectory. Within each folder, the matching
        // files come first; then, for each subdirectory, the folder itself (when
        // includeDirectories is set) is followed by its whole contents, depth first.
        IEnumerable<FileSystemInfo> IterateOverEntriesRecursivelyUsingStack
            (
                string path,
                bool includeFiles,
                bool includeDirectories,
                bool recurseSubdirectories,
                Action<string, FileSystemInfo, Exception> onException = null
            )
        {
            // Entries with the Device, ReparsePoint or Encrypted attribute are neither returned
            // nor descended into, so symbolic links and junctions are not followed.
            // IgnoreInaccessible = false makes access errors throw so they reach onException
            // instead of being skipped.
            using var fileEnumerator = (includeFiles ?
                Directory.EnumerateFiles(path, "*", new EnumerationOptions
                {
                    IgnoreInaccessible = false,
                    RecurseSubdirectories = false,
                    ReturnSpecialDirectories = false,

                    AttributesToSkip = FileAttributes.Device | FileAttributes.ReparsePoint | FileAttributes.Encrypted
                }) :
                Array.Empty<string>()).GetEnumerator();

            // Directories are enumerated whenever recursion is on, even if they are not themselves
            // returned.
            using var directoryEnumerator = (recurseSubdirectories || includeDirectories ?
                Directory.EnumerateDirectories(path, "*", new EnumerationOptions
                {
                    IgnoreInaccessible = false,
                    RecurseSubdirectories = false,
                    ReturnSpecialDirectories = false,

                    AttributesToSkip = FileAttributes.Device | FileAttributes.ReparsePoint | FileAttributes.Encrypted
                }) :
                Array.Empty<string>()).GetEnumerator();

            FileInfo fileInfo = default;
            var isIncluded = false;

            while (!cancellationToken.IsCancellationRequested && fileEnumerator.MoveNext())
            {
                try
                {
                    fileInfo = new FileInfo(fileEnumerator.Current);

                    // A file is excluded when a requested filter's match result differs from its
                    // white-list mode. Example: an ExtensionFilter white list {".txt"} matches
                    // "a.TXT" case-insensitively, so Any is true and equals WhiteList, and the
                    // file is kept; under a black list it would be dropped. For size, a
                    // LowerBoundary of 1024 drops a 500-byte file, while any other boundary type
                    // keeps files of at most 1024 bytes.
                    isIncluded =
                        !(isNameFilteringRequested && fileSystemDiscoveryRequestData.NameFilter.Value.Any(nameFilterValue => string.Equals(nameFilterValue, fileInfo.Name, StringComparison.InvariantCultureIgnoreCase)) != (fileSystemDiscoveryRequestData.NameFilter.Mode == FilterMode.WhiteList))
                        &&
                        !(isExtensionFilteringRequested && fileSystemDiscoveryRequestData.ExtensionFilter.Value.Any(extensionFilterValue => string.Equals(extensionFilterValue, fileInfo.Extension, StringComparison.InvariantCultureIgnoreCase)) != (fileSystemDiscoveryRequestData.ExtensionFilter.Mode == FilterMode.WhiteList))
                        &&
                        !(isSizeFilteringRequested &&
                            !(
                                fileSystemDiscoveryRequestData.SizeFilter.BoundaryType switch
                                {
                                    FilterNumericBoundaryType.LowerBoundary => fileInfo.Length >= fileSystemDiscoveryRequestData.SizeFilter.Value,

                                    _ => fileInfo.Length <= fileSystemDiscoveryRequestData.SizeFilter.Value
                                }
                            )
                        );
                }
                catch (Exception exception)
                {
                    // A failing file is skipped and the loop moves on to the next one.
                    onException?.Invoke(fileEnumerator.Current, fileInfo, exception);

                    continue;
                }

                if (isIncluded)
                {
                    yield return fileInfo;
                }
            }

            while (!cancellationToken.IsCancellationRequested && directoryEnumerator.MoveNext())
            {
                var directory = directoryEnumerator.Current;

                if (includeDirectories)
                {
                    yield return new DirectoryInfo(directory);
                }

                if (recurseSubdirectories)
                {
                    using var subdirectoryFileEntries = IterateOverEntriesRecursivelyUsingStack(directory, includeFiles, includeDirectories, recurseSubdirectories, onException).GetEnumerator();

                    while (!cancellationToken.IsCancellationRequested)
                    {
                        try
                        {
                            // The child iterator's body, including opening the subdirectory, first
                            // runs on this MoveNext, so access errors for that subdirectory
                            // surface here. After the catch, a C# iterator that has thrown returns
                            // false on its next MoveNext. The loop then breaks, and the walk moves
                            // on to the next sibling.
                            if (!subdirectoryFileEntries.MoveNext())
                            {
                                break;
                            }
                        }
                        catch (Exception exception)
                        {
                            onException?.Invoke(directory, new DirectoryInfo(directory), exception);

                            continue;
                        }

                        yield return subdirectoryFileEntries.Current;
                    }
                }
            }
        }
    }
}
