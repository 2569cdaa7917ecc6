namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.VSS
{
    /// <summary>
    /// Creates shadow-copy sessions, one per volume.
    /// </summary>
    public interface IVssSessionFactory
    {
        /// <summary>
        /// False where no shadow copies can be made, so callers skip snapshot setup.
        /// </summary>
        bool IsVssAvailable { get; }

        IVssSession CreateSession(string volumeName);
    }
}
