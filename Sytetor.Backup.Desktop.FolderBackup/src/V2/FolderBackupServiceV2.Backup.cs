/*
 * Holds the state shared by the folder backup service's background work: the worker thread built
 * during initialization and the cancellation source whose token the service's operations pass on.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.FolderBackup.V2
{
    public partial class FolderBackupServiceV2
    {
        private ServiceBackgroundThread _backgroundThread;

        /// <summary>
        /// Created in BeginInitializeAsync, then cancelled and disposed in UnInitializeAsync.
        /// </summary>
        private CancellationTokenSource CancellationTokenSource { get; set; }

    }
}
