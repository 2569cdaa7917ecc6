namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model
{
    /// <summary>
    /// Search input: extensions to look for, and whether MFT search may be used.
    /// </summary>
    public interface IFileSystemSearchRequestData
    {
        string[] FileExtensions { get; }
        /// <summary>
        /// Whether MFT search services are used where possible instead of a physical file system search.
        /// </summary>
        bool UseMftSearchIfPossible { get; }
    }
}
