using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;

/// <summary>
/// Creates file system model objects.
/// </summary>
public interface IFileSystemObjectFactory: IObjectFactory
{
    /// <summary>
    /// Items are passed as params, so a set can be built from zero items.
    /// </summary>
    DomainItemSet<TItem> CreateDomainItemSet<TItem>(ApplicationDomain domain, params TItem[] items);
    /// <summary>
    /// The three flags pick which local and cloud details a transfer item carries.
    /// </summary>
    FileTransferItemInformationOptions CreateFileTransferItemInitializationOptions(bool includeLocalFileInstance, bool includeCloudFileInstance, bool includeCloudFileVersions);
    FileTransferItemInformationOptions CreateDefaultFileTransferItemInitializationOptions();

    /// <summary>
    /// Generates Managed FileSystem Entries from given list of File System Entry Descriptors list and applies a Profile to the object if any given applicable.
    /// </summary>
    /// <param name="dictionary">Dictionary of File System Entry Descriptors</param>
    /// <param name="entryProfileToApply">Profile which is mapped to the FileSystemEntry before returning object to the inquirer.</param>
    void GenerateManagedFileSystemEntries(IEnumerable<FileSystemEntryDescriptor> dictionary, ManagedFileSystemEntryProfile entryProfileToApply = null);
}
