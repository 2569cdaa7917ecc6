using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;

/// <summary>
/// IsSuccessful gives the result directly, so callers do not have to inspect the exception
/// themselves.
/// </summary>
public interface IActivityOutput : IMessage
{
    public bool IsSuccessful { get; }
}

/// <summary>
/// Output that carries the activity's result data.
/// </summary>
public interface IActivityOutput<out TOutputData> : IActivityOutput
{
    public TOutputData Data { get; }
}
