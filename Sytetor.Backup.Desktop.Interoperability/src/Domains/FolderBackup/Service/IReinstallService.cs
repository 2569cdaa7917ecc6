/*
 * Declares the contract for reinstalling folder backups. It exposes the reinstall state, an
 * initialization step, the reinstall itself with an optional overwrite flag, a lookup of folders
 * already in the cloud and a list of reinstall tasks. It also takes a write-only completion
 * callback that receives a bool and an exception.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;

public interface IReinstallService : IService<IFolderBackupContext>, IDisposable
{
    ReinstallStatus InstallStatus { get; }
    Task<IServiceResponse<bool>> InitializeAsync();
    Task<IServiceResponse<bool>> ReinstallAsync(bool overwrite = false);
    Task<IServiceResponse<IEnumerable<Folder>>> GetFoldersExistInTheCloudAsync(IServiceRequest request);
    Func<bool, Exception, Task> OnCompletion { set; }
    Task<IServiceResponse<IEnumerable<ReinstallTaskResponse>>> GetReinstallTasksAsync();
}
