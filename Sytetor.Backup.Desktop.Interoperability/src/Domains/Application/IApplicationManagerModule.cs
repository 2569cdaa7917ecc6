using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application;

/// <summary>
/// The application manager module, which the host starts first and which starts, stops and
/// registers the other modules.
/// </summary>
public interface IApplicationManagerModule : IModule
{
}
