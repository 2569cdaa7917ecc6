using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Factory;

/// <summary>
/// Builds the synchronization domain's service requests and responses; its implementation adds nothing to the shared base.
/// </summary>
public interface ISynchronizationMessageFactory : IServiceMessageFactory
{
}
