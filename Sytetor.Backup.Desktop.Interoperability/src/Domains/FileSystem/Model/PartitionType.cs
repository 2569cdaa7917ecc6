/*
 * Names a disk's partition style, GPT or MBR, or none.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model
{
    public enum PartitionType
    {
        None,
        Gpt,
        Mbr
    }
}
