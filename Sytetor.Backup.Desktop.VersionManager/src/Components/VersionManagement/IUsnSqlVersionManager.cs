using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Component;

namespace Sytetor.Backup.Desktop.VersionManager.Components.VersionManagement;

/// <summary>
/// Version manager of USN-based database backups: versions are made in deferred batches per
/// database backup task.
/// </summary>
public interface IUsnSqlVersionManager : IVersionManager, IDeferredVersionTaskHandler
{
}
