using Sytetor.Backup.Desktop.Interoperability.Base.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Factory;

/// <summary>
/// Builds the domain's change and stateful events.
/// </summary>
public interface ICommunicationEventFactory : IEventFactory
{
}
