namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations
{
    /// <summary>
    /// Represents the business type of the file transfer.
    /// </summary>
    public enum BusinessEntityType
    {
        /// <summary>
        /// Values follow declaration order, starting at 0.
        /// </summary>
        DatabaseBackup,
        EmailBackup,
        Archive,
        FilesystemMonitor
    }
}
