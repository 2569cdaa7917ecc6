/*
 * Searches file extensions volume by volume with a direct extension search on each drive letter,
 * in place of the base class's discoverer pass. Extensions are normalised to a single leading dot.
 * The fixed volume letters come from the base class and are optionally narrowed to one requested
 * letter. All work runs synchronously and the collected paths are returned in a completed Task. A
 * failure on one volume is logged and that volume is skipped.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.FileSystem.Component.DiskManager;
using Sytetor.Backup.Desktop.FileSystem.Component.PhysicalFileSystemDiscoverer;

namespace Sytetor.Backup.Desktop.FileSystem.Component.FileSystemSearcher;

public class MftBasedSearchProvider : DefaultFileSystemSearchProvider
{
    public MftBasedSearchProvider(ILifetimeScope lifetimeScope, IDiskManager diskManager, IPhysicalFileSystemDiscoverer physicalFileSystemDiscoverer) : base(lifetimeScope, diskManager, physicalFileSystemDiscoverer)
    {
    }

    public override async Task<IEnumerable<string>> FindFilesByExtensionAsync(string extension, char? volumeLetter = null,
        CancellationToken cancellationToken = new CancellationToken())
    {
        return await FindFilesByExtensionAsync(new []{extension}, volumeLetter);
    }

    public override Task<IEnumerable<string>> FindFilesByExtensionAsync(string[] extensions, char? volumeLetter = null, CancellationToken cancellationToken = new CancellationToken())
    {
        // If a requested volume's root does not exist, the result is empty before any search runs.
        // For example, 'D' is checked as "D:" followed by the directory separator.
        if (volumeLetter !=null && !Directory.Exists($"{volumeLetter}:{Path.DirectorySeparatorChar}"))
            return Task.FromResult(Array.Empty<string>().AsEnumerable());

        var searchResult = new List<string>();
        // Normalised once, so every volume search and log message uses the same extension strings.
        var validatedExtensions = extensions.Select(ValidateExtension).ToList();

        // Only fixed volumes with letters are searched; a requested letter matches in either
        // case, so 'c' finds the volume that reports 'C'.
        foreach (var letter in volumeLetter == null ? GetPhysicalVolumeLetters() : GetPhysicalVolumeLetters().Where(letter => char.ToUpperInvariant(letter) == char.ToUpperInvariant(volumeLetter.Value)))
        {
            try
            {
                Logger.LogDebug("Searching for files with extension(s) {validatedExtensions} in volume {vLetter}", string.Join(", ", validatedExtensions),
                    letter);

                // Runs synchronously for a single volume letter.
                var result = ExtensionSearchResult.SearchExtension(letter,validatedExtensions);

                // Turns an error flag into an exception, so the catch below logs it and the loop
                // moves on to the next volume.
                if (result.error)
                    throw new Exception(result.ErrorDescription);

                Logger.LogDebug("Found {resultsInDriveFilesCount} files with extension(s) {validatedExtensions} in volume {vLetter}", result.Files.Count, string.Join(", ", validatedExtensions),
                    letter);

                // Only the full paths are kept from each volume's results.
                searchResult.AddRange(result.Files.Select(op=>op.FullName).ToList());
            }
            catch (Exception e)
            { 
                Logger.LogError(e, "Search for extensions {validatedExtensions} in drive {letter} was failed!", string.Join(", ", validatedExtensions), letter);
            }
        }

        return Task.FromResult(searchResult.AsEnumerable());
    }

    /// <summary>
    /// Trims whitespace and all leading dots, then adds one dot. For example, " txt " and "..txt"
    /// both become ".txt".
    /// </summary>
    private static string ValidateExtension(string extension)
    {
        return "." + extension.Trim().TrimStart('.');
    }
}
