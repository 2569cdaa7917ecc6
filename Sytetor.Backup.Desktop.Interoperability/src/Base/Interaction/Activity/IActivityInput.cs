using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;

/// <summary>
/// The message that starts an activity; built through IActivityMessageFactory.
/// </summary>
public interface IActivityInput : IMessage
{
}

public interface IActivityInput<out TInputData> : IActivityInput, IMessage<TInputData>
{
}
