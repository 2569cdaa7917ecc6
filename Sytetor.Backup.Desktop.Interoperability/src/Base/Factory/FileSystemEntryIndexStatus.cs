/*
 * Byte-sized index states with the same values as the discovery states, minus Deleted.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Base.Factory;

public enum FileSystemEntryIndexStatus : byte
{
    Existing = 0b000,
    New = 0b001,
    Modified = 0b010,
}
