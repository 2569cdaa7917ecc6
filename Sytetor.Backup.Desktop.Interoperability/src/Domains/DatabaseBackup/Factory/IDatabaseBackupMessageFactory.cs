using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;

/// <summary>
/// Builds the database backup domain's service requests and responses; its implementation adds nothing to the shared base.
/// </summary>
public interface IDatabaseBackupMessageFactory : IServiceMessageFactory
{
}
