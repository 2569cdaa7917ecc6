using System.Collections.Generic;
using System.Threading;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
    /// <summary>
    /// Input for syncing one monitored folder. Entries is released on disposal or through Clear so
    /// the descriptor list does not outlive the run; CancellationTokenSource, the source of
    /// CancellationToken, is disposed with the input.
    /// </summary>
    public class FolderSyncInputV2 : ComponentBase
    {
        public MonitoredFolder Folder { get; set; }

        public IEnumerable<FileSystemEntryDescriptor> Entries { get; set; }

        public CancellationToken CancellationToken { get; set; }

        public CancellationTokenSource CancellationTokenSource { get; set; }

        protected override IEnumerable<object> GetDisposableResources()
        {
            return new object[] { CancellationTokenSource };
        }

        /// <summary>
        /// Empties Entries only when it is an ICollection. Other enumerables are just dropped, and
        /// the property is always set to null afterwards.
        /// </summary>
        protected override void ReleaseReferencesToDisposableResources()
        {
            (Entries as ICollection<FileSystemEntryDescriptor>)?.Clear();
            Entries = null;
        }

        /// <summary>
        /// Releases Entries early without disposing the component.
        /// </summary>
        public void Clear()
        {
            ReleaseReferencesToDisposableResources();
        }
    }
}
