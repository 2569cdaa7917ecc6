namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

public static class ServiceRequestExtensions
{
    /// <summary>
    /// A new request from the same requester, on the same topic and cancellation token, carrying
    /// other data.
    /// </summary>
    public static IServiceRequest<TRequestData> Reuse<TRequestData>(this IServiceRequest request, TRequestData requestData)
    {
        return new ServiceRequest<TRequestData>
        {
            Id = Guid.NewGuid(), Date = DateTime.Now, Type = request.Type, Source = request.Source, Topic = request.Topic,
            Data = requestData, Characteristics = request.Characteristics, CancellationToken = request.CancellationToken
        };
    }
}
