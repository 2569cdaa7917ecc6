using System.Collections.Generic;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service
{
    /// <summary>
    /// Represents a component that will create and manage the complex automatization logic for Activities.
    /// Will create automatically Activities for:
    /// * new monitored folders
    /// * archive creation
    /// </summary>
    public interface IActivityAutomatizationManager : IComponent<IFolderBackupContext>
    {
        /// <summary>
        /// Ensures that for the given list of folders there is already an synchronization Activity created
        /// and monitoring should be started.
        /// </summary>
        Task CkeckMonitoredFoldersAsync(List<string> folders);
        /// <summary>
        /// Ensures that for specified list of folders there is already an synchronization Activity created.
        /// </summary>
        Task<bool> AddMonitoredFoldersAsync(List<string> folders);
    }
}
