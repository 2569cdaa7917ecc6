namespace Sytetor.Backup.Desktop.VersionManager.Factories;

/// <summary>
/// Represents the types of file streams.
/// </summary>
public enum FileStreamType
{
    /// <summary>
    /// Opens the file for reading.
    /// </summary>
    OpenRead,

    /// <summary>
    /// Creates a new file for writing.
    /// </summary>
    CreateWrite,

    /// <summary>
    /// Opens the file for writing, appending to the end of the file.
    /// </summary>
    AppendWrite
}
