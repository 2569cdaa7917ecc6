using Sytetor.Backup.Desktop.Interoperability.Base.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Factory;

/// <summary>
/// Builds the integration domain's objects; its implementation adds nothing to the shared base.
/// </summary>
public interface IIntegrationObjectFactory : IObjectFactory
{
}
