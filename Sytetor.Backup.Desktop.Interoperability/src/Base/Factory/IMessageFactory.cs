/*
 * Declares building a typed message from a source, topic, behavioral flags, message type and
 * payload.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Behavior;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Factory;

public interface IMessageFactory
{
    /// <summary>
    /// No parameter has a default, so every field must be supplied.
    /// </summary>
    public IMessage<TMessageData> CreateMessage<TMessageData>(
        object source,
        string topic,
        BehavioralCharacteristics characteristics,
        MessageType messageType,
        TMessageData messageData);
}
