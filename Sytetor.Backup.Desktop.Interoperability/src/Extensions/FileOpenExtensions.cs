using Sytetor.Backup.Desktop.Interoperability.Utility.Streams;
using DataAccessModel = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Extensions;

/// <summary>
/// How a file is opened for a backup read: access and sharing, whether to wait while another
/// process holds it locked, and whether to read it through a snapshot when it cannot be opened.
/// </summary>
public class FileOpenOptions
{
    public FileAccess FileAccess { get; set; } = FileAccess.Read;
    public FileShare FileShare { get; set; } = FileShare.Read;
    public bool WaitIfLocked { get; set; }
    public bool UseASnapshotIfFails { get; set; }
    public CancellationToken CancellationToken { get; set; }
}

public static class FileOpenExtensions
{
    private const int LockedRetries = 5;

    /// <summary>
    /// Opens the file; a file locked by another process is tried again a few times when asked,
    /// then read through a snapshot when asked. A missing file is not retried.
    /// </summary>
    public static Stream TryOpenFile(this string path, Action<FileOpenOptions> configure)
    {
        var options = new FileOpenOptions();
        configure(options);
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                return new FileStream(path, FileMode.Open, options.FileAccess, options.FileShare);
            }
            catch (IOException e) when (e is not FileNotFoundException and not DirectoryNotFoundException)
            {
                if (options.WaitIfLocked && attempt < LockedRetries)
                {
                    Task.Delay(TimeSpan.FromSeconds(1), options.CancellationToken).Wait(options.CancellationToken);
                    continue;
                }
                if (options.UseASnapshotIfFails)
                {
                    return new SnapshotStream(path, options.FileAccess, options.FileShare);
                }
                throw;
            }
        }
    }

    public static Stream TryOpen(this DataAccessModel.File file, Action<FileOpenOptions> configure)
        => file.Path.TryOpenFile(configure);

    /// <summary>
    /// Sets and returns the file's hash of the content at its path.
    /// </summary>
    public static string? CalculateHash(this DataAccessModel.File file)
        => file.Hash = file.Path.CalculateFileHash();
}
