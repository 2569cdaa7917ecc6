namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor
{
    /// <summary>
    /// Stored as a byte with values 0 to 8, and Inspecting is the default.
    /// </summary>
    public enum FileSystemChangeEventStatus : byte
    {
        Inspecting,
        PublishedAsStraightChange,
        PublishedAsDirectory,
        PublishedAsFinalizedMultipartChange,
        PublishedAsTimedOutMultipartChange,
        IgnoredAsTemporary,
        IgnoredAsPostTemporary,
        IgnoredAsContinuation,
        Cancelled,

    }
}
