namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.VSS
{
    /// <summary>
    /// Reads files through a shadow copy, so files locked by other processes can still be read.
    /// </summary>
    public interface IVSSHelper
    {
        /// <summary>
        /// The caller owns the returned stream and must dispose it.
        /// </summary>
        Stream OpenFile(string path);

        /// <summary>
        /// Shared sessions that a backup run opens per volume and releases when it ends.
        /// </summary>
        IVssSessionManager SessionManager { get; }
    }
}
