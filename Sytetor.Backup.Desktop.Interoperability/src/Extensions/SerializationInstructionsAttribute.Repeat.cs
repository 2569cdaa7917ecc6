/*
 * Marks a property with a SerializationType that steers how the configuration walk writes it.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Extensions
{
    public class SerializationInstructionsAttribute : Attribute
    {
        public SerializationInstructionsAttribute(SerializationType serializeAs)
            => SerializeAs = serializeAs;

        public SerializationType SerializeAs { get; }
    }
}
