using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup;

/// <summary>
/// The email backup module, as the application's module manager starts, stops and registers it.
/// </summary>
public interface IEmailBackupModule : IModule
{
}
