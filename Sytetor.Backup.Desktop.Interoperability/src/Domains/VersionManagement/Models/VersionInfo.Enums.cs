using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models
{
    /// <summary>
    /// Self is a full copy; Delta versions depend on another version to be restored.
    /// </summary>
    public enum VersionType
    {
        Self,
        Base,
        Shift,
        Delta,
    }
    /// <summary>
    /// Says whether version content is held in a file or supplied as a stream.
    /// </summary>
    public enum VersionContentType
    {
        File ,
        Stream ,
        /// <summary>
        /// The names the version factories, the version manager and the uploaders use: content at
        /// the version path, or content generated or handed over as a stream (e-mail backup files).
        /// </summary>
        Path = File,
        Generated = Stream,
        Content = Stream,
        EmailBackupFile = Stream,
        Real = Stream,
    }
}
