using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Logging;

/// <summary>
/// The logging module, as the application's module manager starts, stops and registers it.
/// </summary>
public interface ILoggingModule : IModule
{
}
