using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;

namespace Sytetor.Backup.Desktop.VersionManager.Components.VersionManagement;

/// <summary>
/// Version manager of files backed up through the USN engine: a full backup, then versions made
/// against the last metadata.
/// </summary>
public interface ITalvoVelupVersionManager : IComponent<IVersionManagementContext>
{
    Task<VersionInfo> CreateVersionAsync(Interoperability.Domains.DataAccess.Model.File file, CancellationToken ct = default);
}
