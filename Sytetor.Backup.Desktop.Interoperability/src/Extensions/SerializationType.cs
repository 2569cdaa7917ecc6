/*
 * Serialization choices: none, JSON, or a plain value.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Extensions
{
    public enum SerializationType
    {
        None,
        Json,
        Value
    }
}
