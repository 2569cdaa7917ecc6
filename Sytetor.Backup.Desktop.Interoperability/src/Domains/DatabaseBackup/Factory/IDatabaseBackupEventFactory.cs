using Sytetor.Backup.Desktop.Interoperability.Base.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;

/// <summary>
/// Builds the database backup domain's events; its implementation adds nothing to the shared base.
/// </summary>
public interface IDatabaseBackupEventFactory : IEventFactory
{
}
