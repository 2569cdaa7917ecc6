/*
 * Attribute whose SerializationType tells SerializeAsConfiguration to skip a property or store it
 * as JSON.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Extensions;

public class SerializationInstructionsAttribute : Attribute
{
    public SerializationInstructionsAttribute(SerializationType serializeAs)
    {
        SerializeAs = serializeAs;
    }

    public SerializationType SerializeAs { get; }
}
