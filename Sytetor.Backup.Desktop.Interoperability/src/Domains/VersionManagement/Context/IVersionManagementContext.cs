using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Context;

/// <summary>
/// Context of the version management domain, tied to its object, message and event factories.
/// </summary>
public interface IVersionManagementContext : IContext<IVersionManagementObjectFactory, IVersionManagementMessageFactory, IVersionManagementEventFactory>
{
}
