using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Share;

/// <summary>
/// The share module, as the application's module manager starts, stops and registers it.
/// </summary>
public interface IShareModule : IModule
{
}
