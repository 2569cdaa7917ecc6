using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Factory;

/// <summary>
/// Builds the integration domain's service requests and responses; its implementation adds nothing to the shared base.
/// </summary>
public interface IIntegrationMessageFactory : IServiceMessageFactory
{
}
