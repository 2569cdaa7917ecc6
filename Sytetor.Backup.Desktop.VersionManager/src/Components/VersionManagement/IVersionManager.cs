using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.VersionManager.Components.VersionManagement;

/// <summary>
/// Represents a version manager component responsible for managing file versions.
/// </summary>
public interface IVersionManager : IComponent<IVersionManagementContext>
{
    /// <summary>
    /// Creates a new version of the specified file asynchronously.
    /// </summary>
    /// <param name="file">The file object representing the file.</param>
    /// <param name="ct">A cancellation token to cancel the operation if needed.</param>
    /// <returns>A task that represents the asynchronous operation. The task result holds the information of the created version.</returns>
    Task<VersionInfo> CreateVersionAsync(File file, CancellationToken ct = default);

    /// <summary>
    /// Creates a new file from a delta file using the base file.
    /// </summary>
    /// <param name="basePath">The path of the base file.</param>
    /// <param name="deltaPath">The path of the delta file.</param>
    /// <param name="destination">The destination path for the new file.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    Task CreateFileFromDeltaAsync(string basePath, string deltaPath, string destination);
}
