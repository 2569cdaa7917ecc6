using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Factory;

/// <summary>
/// Builds the version management domain's service requests and responses; its implementation adds nothing to the shared base.
/// </summary>
public interface IVersionManagementMessageFactory : IServiceMessageFactory
{
}
