/*
 * Searches fixed, lettered volumes for files by extension through
 * ExtensionSearchResult.SearchExtension rather than the base class's discoverer path, and returns
 * full paths. The single-extension overload wraps its argument in an array and calls the array
 * overload. That overload normalizes the extensions, takes volume letters from the base's
 * GetPhysicalVolumeLetters and searches each volume in turn, collecting results. The work runs
 * synchronously, so the returned task is already complete.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.FileSystem.Component.DiskManager;
using Sytetor.Backup.Desktop.FileSystem.Component.PhysicalFileSystemDiscoverer;

namespace Sytetor.Backup.Desktop.FileSystem.Component.FileSystemSearcher
{
    public class MftBasedSearchProvider : DefaultFileSystemSearchProvider
    {
        public MftBasedSearchProvider
            (
                ILifetimeScope lifetimeScope,
                IDiskManager diskManager,
                IPhysicalFileSystemDiscoverer physicalFileSystemDiscoverer
            )
            : base(lifetimeScope, diskManager, physicalFileSystemDiscoverer)
        {
        }

        public override async Task<IEnumerable<string>> FindFilesByExtensionAsync(string extension, char? volumeLetter = null, CancellationToken cancellationToken = default)
        {
            return await FindFilesByExtensionAsync(new string[] { extension }, volumeLetter);
        }

        public override Task<IEnumerable<string>> FindFilesByExtensionAsync(string[] extensions, char? volumeLetter = null, CancellationToken cancellationToken = default)
        {
            // A requested letter whose root (e.g. "D:\" on Windows) does not exist gives an empty
            // result before any volume is listed.
            if (volumeLetter.HasValue && !Directory.Exists($"{volumeLetter.Value}:{Path.DirectorySeparatorChar}"))
            {
                return Task.FromResult<IEnumerable<string>>(Array.Empty<string>());
            }

            var result = new List<string>();
            // Each extension gets exactly one leading dot, so " .txt", "txt" and "..txt" all
            // become ".txt".
            var validatedExtensions = extensions.Select(ValidateExtension).ToList();
            // Letters are compared without case, so 'c' selects the volume reported as 'C'.
            var letters =
                volumeLetter is null
                ? GetPhysicalVolumeLetters()
                : GetPhysicalVolumeLetters().Where(letter => char.ToUpperInvariant(letter) == char.ToUpperInvariant(volumeLetter.Value));
            ;

            foreach (var volumeLetterArrayItem in letters)
            {
                try
                {
                    Logger.LogDebug("Searching for files with extension(s) {validatedExtensions} in volume {vLetter}", string.Join(", ", validatedExtensions), volumeLetterArrayItem);

                    var searchResult = ExtensionSearchResult.SearchExtension(volumeLetterArrayItem, validatedExtensions, default, false);
                    // The error flag is turned into an exception so the catch below logs it like
                    // any other failure. The loop then moves on to the next letter and keeps
                    // earlier results.
                    if (searchResult.error)
                    {
                        throw new Exception(searchResult.ErrorDescription);
                    }

                    Logger.LogDebug("Found {resultsInDriveFilesCount} files with extension(s) {validatedExtensions} in volume {vLetter}", searchResult.Files.Count, string.Join(", ", validatedExtensions), volumeLetterArrayItem);

                    result.AddRange(searchResult.Files.Select(op => op.FullName).ToList());
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, $"Search for extensions {string.Join(", ", validatedExtensions)} in drive {volumeLetterArrayItem} was failed!");
                }
            }

            return Task.FromResult<IEnumerable<string>>(result);
        }

        private static string ValidateExtension(string extension)
        {
            return $".{extension.Trim().TrimStart('.')}";
        }
    }
}
