/*
 * Carries a message's id, source, type, topic, timestamp, cancellation token, exception, the
 * message it replies to and a published flag. A generic subclass adds typed data.
 */
using System;
using System.Threading;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Behavior;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;

public class Message : IMessage
{
    public Guid Id { get; set; }
    public object Source { get; set; }
    public MessageType Type { get; set; }
    public DateTime Date { get; set; }
    public virtual string Topic { get; set; }
    public CancellationToken CancellationToken { get; set; }
    public Exception Exception { get; set; }
    public IMessage ReplyFor { get; set; }
    public bool IsPublished { get; set; }
    /// <summary>
    /// Defaults to Execute when the creator does not set it.
    /// </summary>
    public BehavioralCharacteristics Characteristics { get; set; } = BehavioralCharacteristics.Execute;
}

public class Message<TMessageData> : Message, IMessage<TMessageData>
{
    public TMessageData Data { get; set; }
}
