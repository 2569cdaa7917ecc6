using Sytetor.Backup.Desktop.Interoperability.Base.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Factory;

/// <summary>
/// Builds the synchronization domain's events; its implementation adds nothing to the shared base.
/// </summary>
public interface ISynchronizationEventFactory : IEventFactory
{
}
