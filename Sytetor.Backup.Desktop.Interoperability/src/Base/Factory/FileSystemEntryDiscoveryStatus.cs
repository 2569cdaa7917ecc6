/*
 * Byte-sized discovery states: Existing is zero and each other state uses one bit.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Base.Factory;

public enum FileSystemEntryDiscoveryStatus : byte
{
    Existing = 0b000,
    New = 0b001,
    Modified = 0b010,
    Deleted = 0b100
}
