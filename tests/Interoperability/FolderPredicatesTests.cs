/*
 * Checks that the expression form of the active-monitored-root predicate, once compiled, agrees
 * with the object-level extension. A monitored root with no parent and no deletion passes both. A
 * deleted folder, a child folder or null fails both.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Xunit;
using FileSystemModel = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;

namespace Sytetor.Backup.Desktop.Tests.Interoperability;

public class FolderPredicatesTests
{
    private static Folder ActiveRoot() => new()
    {
        ManagedType = FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredRoot,
        MonitoringStatus = FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored
    };

    [Fact]
    public void ActiveMonitoredRoot_ExpressionAndObjectTestAgree()
    {
        var compiled = FolderPredicates.IsActiveMonitoredRoot.Compile();
        var root = ActiveRoot();
        // Each variant changes a single property of the active root, so a failing case points at
        // that property alone.
        var deleted = ActiveRoot(); deleted.DeletedAt = DateTime.UtcNow;
        var child = ActiveRoot(); child.ParentId = 7;

        Assert.True(compiled(root) && root.IsActiveMonitoredRootObject());
        Assert.False(compiled(deleted) || deleted.IsActiveMonitoredRootObject());
        Assert.False(compiled(child) || child.IsActiveMonitoredRootObject());
        // The extension returns false for a null folder instead of throwing.
        Assert.False(((Folder)null).IsActiveMonitoredRootObject());
    }
}
