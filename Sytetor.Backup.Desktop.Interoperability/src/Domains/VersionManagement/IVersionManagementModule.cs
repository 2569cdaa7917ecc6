using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement;

/// <summary>
/// The version management module, as the application's module manager starts, stops and registers it.
/// </summary>
public interface IVersionManagementModule : IModule
{
}
