namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations
{
    /// <summary>
    /// Defines the type of the file transfer.
    /// </summary>
    public enum FileTransferType
    {
        /// <summary>
        /// None is 0 and so the default.
        /// </summary>
        None,
        Upload,
        Download
    }
}
