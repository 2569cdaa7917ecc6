/*
 * Tests whether a folder is a live, monitored top-level root: not deleted, of the monitored-root
 * type, marked as monitored, and with no monitored-folder or parent link. The test comes in two
 * forms: an expression tree that can be handed to queries, and an in-memory extension method that
 * also rejects null.
 */
using System.Linq.Expressions;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using FileSystemModel = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Extensions;

public static class FolderPredicates
{
    public static Expression<Func<Folder, bool>> IsActiveMonitoredRoot { get; } = folder => 
        folder.DeletedAt == null && 
        folder.ManagedType == FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredRoot && 
        folder.MonitoringStatus == FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored && 
        folder.MonitoredFolderId == null && 
        folder.ParentId == null;

    /// <summary>
    /// Repeats the five conditions of IsActiveMonitoredRoot, so a change to one must be made to
    /// both or queries and in-memory checks will disagree.
    /// </summary>
    public static bool IsActiveMonitoredRootObject(this Folder folder)
    {
        return folder != null &&
               !folder.DeletedAt.HasValue && 
               folder.ManagedType == FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredRoot && 
               folder.MonitoringStatus == FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored && 
               folder.MonitoredFolderId == null && 
               folder.ParentId == null;
    }
}
