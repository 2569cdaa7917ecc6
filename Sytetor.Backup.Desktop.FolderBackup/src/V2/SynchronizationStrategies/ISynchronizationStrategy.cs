/*
 * Declares a strategy that checks whether a folder sync input needs synchronization and carries it
 * out, each call answering with a bool.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;

namespace Sytetor.Backup.Desktop.FolderBackup.V2.SynchronizationStrategies
{
    public interface ISynchronizationStrategy
    {
        Task<bool> IsSynchronizationNeededAsync(FolderSyncInputV2 subject);
        Task<bool> SynchronizeAsync(FolderSyncInputV2 subject);
    }
}
