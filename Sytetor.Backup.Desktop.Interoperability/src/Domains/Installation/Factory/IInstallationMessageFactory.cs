using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Factory;

/// <summary>
/// Builds the installation domain's service requests and responses; its implementation adds nothing to the shared base.
/// </summary>
public interface IInstallationMessageFactory : IServiceMessageFactory
{
}
