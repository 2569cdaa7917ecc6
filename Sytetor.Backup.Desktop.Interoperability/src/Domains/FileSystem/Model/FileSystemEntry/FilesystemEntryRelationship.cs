/*
 * Names how one file system entry stands to another, from parent or grandparent to sibling or
 * itself.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry
{
    public enum FilesystemEntryRelationship
    {
        None,
        Parent,
        GrandParent,
        Child,
        GrandChild,
        Sibling,
        Self
    }
}
