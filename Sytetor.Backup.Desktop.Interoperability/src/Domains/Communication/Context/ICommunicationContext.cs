using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;

/// <summary>
/// Context of the Communication domain, tied to its object, message and event factories.
/// </summary>
public interface ICommunicationContext : IContext<ICommunicationObjectFactory, ICommunicationMessageFactory, ICommunicationEventFactory>
{
}
