/*
 * Activity inputs are plain messages, untyped or with typed data, and add nothing beyond the input
 * interfaces.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;

internal class ActivityInput : Message.Message, IActivityInput
{
}

internal class ActivityInput<TInputData> : Message<TInputData>, IActivityInput<TInputData>
{
}
