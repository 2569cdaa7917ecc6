using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

/// <summary>
/// A request to a service; its cancellation token travels with the message.
/// </summary>
public interface IServiceRequest : IActivityInput
{
}

/// <summary>
/// A request with a payload in Data.
/// </summary>
public interface IServiceRequest<out TRequestData> : IServiceRequest, IActivityInput<TRequestData>
{
}
