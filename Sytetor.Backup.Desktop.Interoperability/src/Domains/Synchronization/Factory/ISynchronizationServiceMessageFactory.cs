using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Factory;

/// <summary>
/// Builds the service requests and responses of the synchronization services (upload and download).
/// </summary>
public interface ISynchronizationServiceMessageFactory : IServiceMessageFactory
{
}
