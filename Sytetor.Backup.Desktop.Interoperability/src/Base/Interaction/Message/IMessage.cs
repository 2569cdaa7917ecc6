using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Behavior;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;

public interface IMessage
{
    /// <summary>
    /// Id identifies each message, so replies can point back to their request through ReplyFor.
    /// </summary>
    public Guid Id { get; }
    
    /// <summary>
    /// Gets the source of the message.
    /// </summary>
    public object Source { get; }

    /// <summary>
    /// Gets the type of the message.
    /// </summary>
    public MessageType Type { get; }

    /// <summary>
    /// Gets the date when the data is created.
    /// </summary>
    public DateTime Date { get; }

    /// <summary>
    /// Gets the topic of the data.
    /// </summary>
    public string Topic { get; }

    /// <summary>
    /// Gets the characteristics of the data in terms of functional behavior.
    /// </summary>
    public BehavioralCharacteristics Characteristics { get; }

    /// <summary>
    /// Token to notify a component for whether to cancel current processing.
    /// </summary>
    public CancellationToken CancellationToken { get; }

    /// <summary>
    /// Gets the exception which the data had been created as a result of.
    /// </summary>
    public Exception Exception { get; }

    /// <summary>
    /// Gets the related request.
    /// </summary>
    public IMessage ReplyFor { get; set; }

    /// <summary>
    /// Gets a boolean value indicating the message is published.
    /// </summary>
    public bool IsPublished { get; set; }
}

/// <summary>
/// Covariant in the data type, so an IMessage&lt;string&gt; can be used where an
/// IMessage&lt;object&gt; is expected.
/// </summary>
public interface IMessage<out TMessageData> : IMessage
{
    /// <summary>
    /// Gets the main content of the data.
    /// </summary>
    public TMessageData Data { get; }
}
