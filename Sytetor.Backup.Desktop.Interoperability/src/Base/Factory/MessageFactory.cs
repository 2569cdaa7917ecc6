/*
 * Builds a typed message from the given source, topic, behavior, message type and payload,
 * stamping it with a new Guid and the local creation time.
 */
using System;
using System.Threading;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Behavior;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Factory;

public class MessageFactory : IMessageFactory
{
    /// <summary>
    /// The token is set to CancellationToken.None, so these messages cannot be cancelled until a
    /// caller assigns a real token.
    /// </summary>
    public IMessage<TMessageData> CreateMessage<TMessageData>(
        object source,
        string topic,
        BehavioralCharacteristics characteristics,
        MessageType messageType,
        TMessageData messageData) =>
        new Message<TMessageData>
        {
            Id = Guid.NewGuid(),
            Type = messageType,
            Date = DateTime.Now,
            CancellationToken = CancellationToken.None,
            Source = source,
            Topic = topic,
            Data = messageData,
            Characteristics = characteristics
        };
}
