/*
 * Builds option objects, item sets and managed index entries for the file system domain. The main
 * path takes descriptors that pair a physical entry with a managed entry and fills in the managed
 * entry where it is missing. Which kind of physical entry is expected depends on whether the
 * configured search provider names MFT: then entries are read as ExtensionSearchFileInfo objects
 * from the extension search, otherwise as ordinary FileInfo or DirectoryInfo objects. Status,
 * parent and monitored folder come from the profile passed in, or from a default profile. An entry
 * that cannot be built is logged and left null on its descriptor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using Folder = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Folder;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.ManagedFileSystemEntry;
using FileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry.FileSystemEntryType;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;
using FileInfo = System.IO.FileInfo;
using FileSystemInfo = System.IO.FileSystemInfo;

namespace Sytetor.Backup.Desktop.FileSystem.Factory;

public class FileSystemObjectFactory : ObjectFactory, IFileSystemObjectFactory
{
    public FileTransferItemInformationOptions CreateFileTransferItemInitializationOptions(bool includeLocalFileInstance, bool includeCloudFileInstance, bool includeCloudFileVersions)
    {
        return new FileTransferItemInformationOptions
        {
            IncludeLocalFileInstance = includeLocalFileInstance,
            IncludeCloudFileInstance = includeCloudFileInstance,
            IncludeCloudFileVersions = includeCloudFileVersions
        };
    }

    /// <summary>
    /// Defaults to including only the local file instance, with no cloud instance or cloud
    /// versions.
    /// </summary>
    public FileTransferItemInformationOptions CreateDefaultFileTransferItemInitializationOptions()
    {
        return CreateFileTransferItemInitializationOptions(true, false, false);
    }


    /// <summary>
    /// The params array is copied into a list; calling with no items gives an empty list, not null.
    /// </summary>
    public DomainItemSet<TItem> CreateDomainItemSet<TItem>(ApplicationDomain domain, params TItem[] items)
    {
        var domainItemSet = new DomainItemSet<TItem>()
        {
            Domain = domain,
            Items = items.ToList()
        };

        return domainItemSet;
    }

    /// <summary>
    /// Mutates the given descriptors in place; descriptors that already have a managed entry are
    /// left untouched.
    /// </summary>
    public void GenerateManagedFileSystemEntries(IEnumerable<FileSystemEntryDescriptor> dictionary,
        ManagedFileSystemEntryProfile? entryProfileToApply = null)
    {
        // Same case-insensitive substring test as the context's IsMftEnabled, read from the static
        // configuration at each call.
        var isMftBasedDiscovery = IRuntimeInfo.ConfigurationS.PreferredFileSystemSearchProvider.ToUpper().Contains("MFT");
        entryProfileToApply ??= new ManagedFileSystemEntryProfile();
        // Snapshotting the pending items into a list enumerates the input once, so setting
        // ManagedEntry during the loop cannot change which items are processed.
        var createPermitedDictionaryItems = dictionary.Where(item => item.ManagedEntry == null).ToList();

        for (var index = 0; index < createPermitedDictionaryItems.Count; index++)
        {
            var item = createPermitedDictionaryItems[index];
            item.ManagedEntry = CreateManagedFileSystemEntryInternal(item.PhysicalEntry, entryProfileToApply);
        }
        
        // Returns a new managed entry for one physical entry, or null when it is missing on disk
        // or building it throws.
        ManagedFileSystemEntry? CreateManagedFileSystemEntryInternal(FileSystemInfo physicalFileSystemEntry, ManagedFileSystemEntryProfile entryProfile)
        {
            ManagedFileSystemEntry? fileSystemEntry = null; 

            try
            {
                // MFT results are typed by their directory attribute and are not checked for
                // existence here; their unsigned length is cast to long.
                if (isMftBasedDiscovery)
                {
                    var physicalEntry = physicalFileSystemEntry as ExtensionSearchFileInfo;
                    if (physicalFileSystemEntry != null)
                        if ((physicalEntry!.Attributes & FileAttributes.Directory) != 0)
                            fileSystemEntry = new Folder
                                {IsKnownFolder = false, IsPolicyFolder = false, Type = FileSystemEntryType.Folder};
                        else
                            fileSystemEntry = new File
                                {Hash = null, SignatureId = null, SignatureHash = null, VersionNumber = 0, Length = (long)physicalEntry.Length, Type = FileSystemEntryType.File};

                    // New entries get Id 0 and null cloud id, deletion and sync times; statuses,
                    // parent and monitored folder are copied from the profile.
                    fileSystemEntry.Id = 0;
                    fileSystemEntry.Name = physicalEntry.Name;
                    fileSystemEntry.Extension = physicalEntry.Extension;
                    fileSystemEntry.Path = physicalEntry.FullName;

                    fileSystemEntry.ManagedType = ManagedFileSystemEntryType.MonitoredChild;
                    fileSystemEntry.MonitoringStatus = entryProfile.MonitoringStatus;
                    fileSystemEntry.PersistencyStatus = entryProfile.PersistencyStatus;
                    fileSystemEntry.SynchronizationStatus = entryProfile.SynchronizationStatus;
                    fileSystemEntry.CloudId = null;

                    fileSystemEntry.ParentId = entryProfile.ParentId;
                    fileSystemEntry.MonitoredFolderId = entryProfile.MonitoredFolderId;
                    fileSystemEntry.DeletedAt = null;
                    fileSystemEntry.SynchedAt = null;
                    fileSystemEntry.CreatedAt = physicalEntry.CreationTime;
                    fileSystemEntry.ModifiedAt = physicalEntry.LastWriteTime;

                }
                else
                {
                    // Ordinary discovery checks existence, so a file or folder removed after
                    // discovery yields a warning and a null entry instead of an index item.
                    if (physicalFileSystemEntry is FileInfo physicalFile)
                    {
                        if (!physicalFile.Exists)
                        {
                            IRuntimeInfo.CentralLoggerS.LogWarning($"The physical file doesn't exist anymore: '{physicalFileSystemEntry.FullName}'!");

                            return null;
                        }

                        fileSystemEntry = new File
                            {Hash = null, SignatureId = null, SignatureHash = null, VersionNumber = 0, Length = physicalFile.Length, Type = FileSystemEntryType.File};
                    }
                    else if (physicalFileSystemEntry is DirectoryInfo physicalFolder)
                    {
                        if (!physicalFolder.Exists)
                        {
                            IRuntimeInfo.CentralLoggerS.LogWarning($"The physical folder doesn't exist anymore: '{physicalFileSystemEntry.FullName}'!");

                            return null;
                        }

                        fileSystemEntry = new Folder
                            {IsKnownFolder = false, IsPolicyFolder = false, Type = FileSystemEntryType.Folder};
                    }

                    fileSystemEntry.Id = 0;
                    fileSystemEntry.Name = physicalFileSystemEntry.Name;
                    fileSystemEntry.Extension = physicalFileSystemEntry.Extension;
                    fileSystemEntry.Path = physicalFileSystemEntry.FullName;

                    fileSystemEntry.ManagedType = ManagedFileSystemEntryType.MonitoredChild;
                    fileSystemEntry.MonitoringStatus = entryProfile.MonitoringStatus;
                    fileSystemEntry.PersistencyStatus = entryProfile.PersistencyStatus;
                    fileSystemEntry.SynchronizationStatus = entryProfile.SynchronizationStatus;
                    fileSystemEntry.CloudId = null;

                    fileSystemEntry.ParentId = entryProfile.ParentId;
                    fileSystemEntry.MonitoredFolderId = entryProfile.MonitoredFolderId;
                    fileSystemEntry.DeletedAt = null;
                    fileSystemEntry.SynchedAt = null;

                    // If reading the creation time property throws, the GetCreationTime extension
                    // is used instead; the write time below follows the same pattern.
                    try
                    {
                        fileSystemEntry.CreatedAt = physicalFileSystemEntry.CreationTime;
                    }
                    catch (Exception)
                    {
                        fileSystemEntry.CreatedAt = physicalFileSystemEntry.GetCreationTime();
                    }

                    try
                    {
                        fileSystemEntry.ModifiedAt = physicalFileSystemEntry.LastWriteTime;
                    }
                    catch (Exception)
                    {
                        fileSystemEntry.ModifiedAt = physicalFileSystemEntry.GetLastWriteTime();
                    }
                    
                }
            }
            catch (Exception e)
            {
                // Reading FullName for the message can itself throw, so a second log without the
                // path is kept as a fallback.
                try
                {
                    IRuntimeInfo.CentralLoggerS.LogError(e, $"Unable to create index item for filesystem entry: '{physicalFileSystemEntry.FullName}'!");
                }
                catch (Exception e2)
                {
                    IRuntimeInfo.CentralLoggerS.LogError(e2, "Unable to create index item for filesystem entry!");
                }

                return null;
            }

            return fileSystemEntry;
        }
    }
}
