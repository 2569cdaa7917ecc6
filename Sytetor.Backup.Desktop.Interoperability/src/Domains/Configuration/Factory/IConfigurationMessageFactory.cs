using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Factory;

/// <summary>
/// Builds the domain's service requests and responses.
/// </summary>
public interface IConfigurationMessageFactory : IServiceMessageFactory
{
}
