using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess;

/// <summary>
/// The data access module, as the application's module manager starts, stops and registers it.
/// </summary>
public interface IDataAccessModule : IModule
{
}
