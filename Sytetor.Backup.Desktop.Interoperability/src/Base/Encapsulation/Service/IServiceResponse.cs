using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

/// <summary>
/// ReplyFor hides the settable IMessage.ReplyFor, so through this interface it can only be read.
/// </summary>
public interface IServiceResponse : IActivityOutput
{
    public IMessage ReplyFor { get; }
}

/// <summary>
/// Data holds the result, or the onErrorResult value when the response carries an exception.
/// </summary>
public interface IServiceResponse<out TResponseData> : IServiceResponse, IActivityOutput<TResponseData>
{
}
