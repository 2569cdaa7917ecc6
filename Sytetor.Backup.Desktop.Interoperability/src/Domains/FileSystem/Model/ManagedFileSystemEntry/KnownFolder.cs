/*
 * Lists the standard user folders with fixed integer values that are not in sequence, so any
 * conversion must go by value, not by position.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry
{
    public enum KnownFolder
    {
        Desktop = 0,
        Documents = 5,
        Pictures = 39,
        Videos = 14,
        Music = 13,
        /// <summary>
        /// Covers any folder outside the named five.
        /// </summary>
        Unknown = 40

    }
}
