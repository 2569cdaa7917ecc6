/*
 * Declares the folder-backup component that runs restores. A restore is set up either from a
 * folder, a destination, a point in time and overwrite and new-file options, or from a reinstall
 * task. Start, pause, resume and stop calls then drive it, each reporting a bool, and current
 * restore tasks can be listed.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;

namespace Sytetor.Backup.Desktop.FolderBackup.Components
{
    public interface IRestoreManager : IComponent<IFolderBackupContext>
    {
        Task<bool> InitRestoreAsync(Folder folder, string dest, DateTime date, bool overwrite, bool ignoreNewFiles, CancellationToken ct = default);
        Task<bool> ReinstallFolderAsync(ReinstallTask task);
        Task<bool> StarAsync();
        Task<bool> PauseAsync();
        Task<bool> ResumeAsync();
        Task<bool> StopAsync();
        Task<IEnumerable<RestoreTask>> GetTasksAsync();
    }
}
