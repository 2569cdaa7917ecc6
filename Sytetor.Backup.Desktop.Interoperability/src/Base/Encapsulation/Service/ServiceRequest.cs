/*
 * Empty request types that join the message base classes to the plain and payload-carrying service
 * request interfaces.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

internal class ServiceRequest : Message, IServiceRequest
{
}

internal class ServiceRequest<TRequestData> : Message<TRequestData>,
    IServiceRequest<TRequestData>
{
}
