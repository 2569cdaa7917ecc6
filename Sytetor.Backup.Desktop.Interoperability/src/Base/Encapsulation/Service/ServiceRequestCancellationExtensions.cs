using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

public static class ServiceRequestCancellationExtensions
{
    /// <summary>
    /// Reuse with another cancellation token, as background loops pass their own token on.
    /// </summary>
    public static IServiceRequest<TRequestData> Reuse<TRequestData>(this IServiceRequest request, TRequestData requestData, CancellationToken cancellationToken)
        => new ServiceRequest<TRequestData>
        {
            Id = Guid.NewGuid(), Date = DateTime.Now, Type = MessageType.Request,
            Source = request.Source, Topic = request.Topic, Data = requestData,
            Characteristics = request.Characteristics, CancellationToken = cancellationToken
        };
}
