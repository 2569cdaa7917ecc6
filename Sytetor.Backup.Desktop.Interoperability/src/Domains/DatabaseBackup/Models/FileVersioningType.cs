namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models
{
    public enum FileVersioningType
    {
        /// <summary>
        /// Normal. Standard backup at certain periods.
        /// </summary>
        Normal = 0,
        /// <summary>
        /// It is backup that works with the snapshot created by the support of NTFS on Windows-based operating systems.
        /// </summary>
        Usn = 1,
        /// <summary>
        /// The names the uploaders, the upload task factory and the database managers use for the
        /// standard backup.
        /// </summary>
        Version = Normal,
        VersionChain = Normal,
        ObjectContent = Normal,
        FixedPartSize = Normal
    }
}
