namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.VSS
{
    /// <summary>
    /// One shadow copy of a volume; disposing it releases the snapshot.
    /// </summary>
    public interface IVssSession : IDisposable
    {
        /// <summary>
        /// Maps a path on the live volume to the same file inside the snapshot.
        /// </summary>
        string GetSnapshotPath(string localPath);
    }
}
