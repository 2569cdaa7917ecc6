namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor
{
    /// <summary>
    /// Stored as a byte with values 0 to 10, and Inspecting is the default.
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
        IgnoredAsDuplicate,
        Processed,

        /// <summary>
        /// The names the folder monitor and FileSystemChangeEvent use for the same states: what the
        /// monitor marks temporary is what the change event reads as temporary, and a delegated
        /// publish reaches the monitor as a timeout.
        /// </summary>
        Preparing = Inspecting,
        Published = PublishedAsStraightChange,
        InferredAsFinal = Published,
        InferredAsFinalized = Published,
        Timeout = PublishedAsTimedOutMultipartChange,
        Delegated = Timeout,
        InferredAsTemporaryChange = IgnoredAsTemporary,
        InferredAsPostTemporaryChange = IgnoredAsPostTemporary,
        InferredAsContinuation = IgnoredAsContinuation
    }
}
