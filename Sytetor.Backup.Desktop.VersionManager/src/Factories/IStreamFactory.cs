using Sytetor.Backup.Desktop.Interoperability.Utility.Streams;

namespace Sytetor.Backup.Desktop.VersionManager.Factories;

/// <summary>
/// Defines the interface for a factory that creates streams.
/// </summary>
public interface IStreamFactory
{
    /// <summary>
    /// Creates a stream for a file at the specified path.
    /// </summary>
    /// <param name="path">The file path.</param>
    /// <param name="type">The type of the file stream.</param>
    /// <param name="overwrite">Indicates whether to overwrite the file if it exists. Default is false.</param>
    /// <returns>A stream for the specified file.</returns>
    Stream CreateFileStream(string path, FileStreamType type, bool overwrite = false);

    /// <summary>
    /// Creates a hashed stream for a file at the specified path.
    /// </summary>
    /// <param name="path">The file path.</param>
    /// <param name="type">The type of the file stream.</param>
    /// <param name="overwrite">Indicates whether to overwrite the file if it exists. Default is false.</param>
    /// <returns>A hashed stream for the specified file.</returns>
    HashedStream CreateHashedStream(string path, FileStreamType type, bool overwrite = false);
}
