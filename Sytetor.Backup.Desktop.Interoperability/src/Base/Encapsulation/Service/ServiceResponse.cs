using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

/// <summary>
/// ReplyFor stays null unless the factory is given a request.
/// </summary>
internal class ServiceResponse : ActivityOutput, IServiceResponse
{
    /// <summary>
    ///     The related request to which is reply.
    /// </summary>
    public IMessage? ReplyFor { get; set; } = default!;
}

/// <summary>
/// Data may be the default value on failure, set from onErrorResult.
/// </summary>
internal class ServiceResponse<TResponseData> : ServiceResponse
    , IServiceResponse<TResponseData>
{
    /// <summary>
    ///     The output payload.
    /// </summary>
    public TResponseData? Data { get; set; }
}
