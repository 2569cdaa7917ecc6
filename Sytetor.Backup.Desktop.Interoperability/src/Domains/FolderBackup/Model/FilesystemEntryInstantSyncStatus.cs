/*
 * Holds a byte-sized per-entry sync state. Unknown, at zero, is the default, and the values run
 * through pending, running, done and error.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
    public enum FilesystemEntryInstantSyncStatus : byte
    {
        Unknown = 0x00,
        Inspecting = 0x01,
        NotMonitored = 0x02,
        Ignored = 0x03,
        SynchPending = 0x04,
        Synching = 0x05,
        Synched = 0x06,
        SyncError = 0x07

    }
}
