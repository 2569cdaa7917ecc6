using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration;

/// <summary>
/// The configuration module, as the application's module manager starts, stops and registers it.
/// </summary>
public interface IConfigurationModule : IModule
{
}
