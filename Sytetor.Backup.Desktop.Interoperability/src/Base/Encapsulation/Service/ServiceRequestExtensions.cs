using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

/// <summary>
/// Hands a request's topic, behaviour and cancellation token on to a new request with other data;
/// the source stays the original requester unless another is given.
/// </summary>
public static class ServiceRequestExtensions
{
    public static IServiceRequest<TRequestData> Reuse<TRequestData>(this IServiceRequest request, TRequestData requestData, object? requester = null)
        => new ServiceRequest<TRequestData>
        {
            Id = Guid.NewGuid(), Date = DateTime.Now, Type = MessageType.Request,
            Source = requester ?? request.Source, Topic = request.Topic, Data = requestData,
            Characteristics = request.Characteristics, CancellationToken = request.CancellationToken
        };
}
