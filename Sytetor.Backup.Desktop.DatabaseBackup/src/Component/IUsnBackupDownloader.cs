/*
 * Declares a downloader that fetches an operation's backup, split into totalPart parts, to a
 * download path, and exposes progress monitors for these downloads.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public interface IUsnBackupDownloader : IComponent<IDatabaseBackupContext>
{
    /// <summary>
    /// totalLength and fileName describe the assembled result; the bool reports the outcome.
    /// </summary>
    Task<bool> DownloadAsync(string operationId, int totalPart, string downloadPath, long totalLength,
        string fileName);
    IEnumerable<UsnDownloadMonitor> GetUsnDownloads();
}
