/*
 * Activity results are messages with a success flag. The generic form adds typed result data.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;

internal class ActivityOutput : Message.Message, IActivityOutput
{
    public bool IsSuccessful { get; set; }
}

internal class ActivityOutput<TResult> : ActivityOutput, IActivityOutput<TResult>
{
    public TResult Data { get; set; }
}
