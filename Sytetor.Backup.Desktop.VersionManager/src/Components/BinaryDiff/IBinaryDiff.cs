using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.VersionManager.Components.BinaryDiff;

/// <summary>
/// Represents a binary difference interface that provides methods to create signatures, differences, and files from differences.
/// </summary>
public interface IBinaryDiff
{
    /// <summary>
    /// Creates a signature for the given file.
    /// </summary>
    /// <param name="inputStream"></param>
    /// <param name="outputStream"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    Task CreateSignatureAsync(Stream inputStream, Stream outputStream, CancellationToken ct = default);

    /// <summary>
    /// Creates a difference file using the specified unmodified signature and next version files.
    /// </summary>
    /// <param name="file"></param>
    /// <param name="versionType"></param>
    /// <param name="newFile"></param>
    /// <param name="compareFile"></param>
    /// <param name="output"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    Task CreateDiffAsync(File file, VersionType versionType, Stream newFile, Stream compareFile, Stream output, CancellationToken ct = default);

    /// <summary>
    /// Creates a file using the provided delta, unmodified, files.
    /// </summary>
    /// <param name="oldFile"></param>
    /// <param name="diffFile"></param>
    /// <param name="output"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    Task CreateFileFromDiffAsync(Stream oldFile, Stream diffFile, Stream output, CancellationToken ct = default);
}
