using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;

/// <summary>
/// Context of the database backup domain, tied to its object, message and event factories.
/// </summary>
public interface IDatabaseBackupContext : IContext<IDatabaseBackupObjectFactory, IDatabaseBackupMessageFactory, IDatabaseBackupEventFactory>
{
}
