/*
 * Flags for which stream direction is throttled; ReadWrite is 3, both bits set.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Utility.Streams
{
    [Flags]
    public enum ThrottlingMode
    {
        Read = 0x01,
        Write = 0x02,
        ReadWrite = Read | Write
    }
}
