/*
 * Pairs an entry found on disk with its record in the app's database, along with index and
 * discovery status, instant sync status, path, id, type and the descriptor of its parent entry.
 * The physical entry and the managed entry both start out null, so either side may be missing.
 */
using System.IO;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Factory;

public class FileSystemEntryDescriptor
{
    /// <summary>
    /// Physical entry , present in file system
    /// </summary>
    public FileSystemInfo PhysicalEntry { get; set; } = null;
    /// <summary>
    /// Entry in DB managed by this app
    /// </summary>
    public ManagedFileSystemEntry ManagedEntry { get; set; } = null;
    public FileSystemEntryIndexStatus IndexStatus { get; set; }
    public FileSystemEntryDiscoveryStatus SynchStatus { get; set; }

    public FileSystemEntryDescriptor Parent { get; set; }

    public long ManagedEntryId { get; set; }
    public FileSystemEntryType ManagedEntryType { get; set; }
    public string EntryPath { get; set; }

    public FilesystemEntryInstantSyncStatus SynchStatusInstant { get; set; }
}
