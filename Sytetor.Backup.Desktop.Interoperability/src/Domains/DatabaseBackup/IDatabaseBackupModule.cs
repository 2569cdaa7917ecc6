using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup;

/// <summary>
/// The database backup module, as the application's module manager starts, stops and registers it.
/// </summary>
public interface IDatabaseBackupModule : IModule
{
}
