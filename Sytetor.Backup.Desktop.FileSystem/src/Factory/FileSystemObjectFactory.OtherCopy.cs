/*
 * Builds the plain option and container objects used by the file system domain, and turns
 * discovered physical entries into managed File or Folder records.
 * GenerateManagedFileSystemEntries reads the configured search provider once. It then fills each
 * descriptor that has no managed entry yet, using a local builder. The builder copies name, path,
 * size and times from the physical entry, and statuses and parent ids from one shared profile. MFT
 * results are used as they are, while ordinary FileInfo and DirectoryInfo entries are first
 * checked for existence. A failure leaves that descriptor's managed entry null.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.ManagedFileSystemEntry;
using FileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry.FileSystemEntryType;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;

namespace Sytetor.Backup.Desktop.FileSystem.Factory
{
    public class FileSystemObjectFactory : ObjectFactory, IFileSystemObjectFactory
    {
        /// <inheritdoc />
        public DomainItemSet<TItem> CreateDomainItemSet<TItem>(ApplicationDomain domain, params TItem[] items)
        {
            // The params array is copied into a new list, so a call with no items gives an empty
            // list rather than null.
            return new() { Domain = domain, Items = items.ToList() };
        }

        /// <inheritdoc />
        public FileTransferItemInformationOptions CreateFileTransferItemInitializationOptions(bool includeLocalFileInstance, bool includeCloudFileInstance, bool includeCloudFileVersions)
        {
            return new() { IncludeLocalFileInstance = includeLocalFileInstance, IncludeCloudFileInstance = includeCloudFileInstance, IncludeCloudFileVersions = includeCloudFileVersions };
        }

        /// <inheritdoc />
        public FileTransferItemInformationOptions CreateDefaultFileTransferItemInitializationOptions()
        {
            // The default options ask for the local file instance only, with no cloud instance and
            // no cloud versions.
            return CreateFileTransferItemInitializationOptions(true, false, false);
        }

        /// <inheritdoc />
        public void GenerateManagedFileSystemEntries(IEnumerable<FileSystemEntryDescriptor> dictionary, ManagedFileSystemEntryProfile? entryProfileToApply = null)
        {
            // This is the same case-insensitive "MFT" substring test as the context's
            // IsMftEnabled, read from static configuration. It is read once per call, so every
            // entry in one call goes through the same branch.
            bool isMftBasedDiscovery = IRuntimeInfo.ConfigurationS.PreferredFileSystemSearchProvider.ToUpper().Contains("MFT");

            // Returns null instead of throwing when an entry is gone or cannot be read, so one bad
            // entry does not stop the loop below.
            ManagedFileSystemEntry? CreateManagedFileSystemEntryInternal(System.IO.FileSystemInfo physicalFileSystemEntry, ManagedFileSystemEntryProfile entryProfile)
            {
                ManagedFileSystemEntry? fileSystemEntry = null;
                try
                {
                    ExtensionSearchFileInfo? extSearches = null;

                    if (isMftBasedDiscovery)
                    {
                        // The cast through object compiles whatever the static types are. At run
                        // time the entry must be an ExtensionSearchFileInfo; any other type
                        // throws, and the outer catch logs the error and returns null.
                        extSearches = (ExtensionSearchFileInfo)(object)physicalFileSystemEntry;

                        // Folders are recognized by the Directory attribute bit. Everything else
                        // becomes a File whose Length is taken from the search result.
                        if (physicalFileSystemEntry is not null)
                            if (extSearches.Attributes.HasFlag(System.IO.FileAttributes.Directory))
                                fileSystemEntry = new Folder { IsKnownFolder = false, IsPolicyFolder = false, Type = FileSystemEntryType.Folder, };
                            else
                                fileSystemEntry = new Interoperability.Domains.DataAccess.Model.File() { Hash = null, SignatureId = null, SignatureHash = null, VersionNumber = 0, Length = extSearches.Length, Type = FileSystemEntryType.File };

                        // Id, CloudId, DeletedAt and SynchedAt are reset to default. The three
                        // statuses and both parent ids come from the profile, so all entries of
                        // one call share them.
                        fileSystemEntry.Id = default;
                        fileSystemEntry.Name = extSearches.Name;
                        fileSystemEntry.Extension = extSearches.Extension;
                        fileSystemEntry.Path = extSearches.FullName;
                        fileSystemEntry.ManagedType = ManagedFileSystemEntryType.Active;
                        fileSystemEntry.MonitoringStatus = entryProfile.MonitoringStatus;
                        fileSystemEntry.PersistencyStatus = entryProfile.PersistencyStatus;
                        fileSystemEntry.SynchronizationStatus = entryProfile.SynchronizationStatus;
                        fileSystemEntry.CloudId = default;
                        fileSystemEntry.ParentId = entryProfile.ParentId;
                        fileSystemEntry.MonitoredFolderId = entryProfile.MonitoredFolderId;
                        fileSystemEntry.DeletedAt = default;
                        fileSystemEntry.SynchedAt = default;
                        // Times are taken straight from the search result, and this branch makes
                        // no existence check.
                        fileSystemEntry.CreatedAt = extSearches.CreationTime;
                        fileSystemEntry.ModifiedAt = extSearches.LastWriteTime;
                    }
                    else
                    {
                        // Exists is read from the FileInfo object. A file deleted since discovery
                        // is logged as a warning and yields null, as is a missing folder below.
                        if (physicalFileSystemEntry is System.IO.FileInfo file)
                        {
                            if (!file.Exists)
                            {
                                IRuntimeInfo.CentralLoggerS.LogWarning($"The physical file doesn't exist anymore: '{physicalFileSystemEntry.FullName}'!");
                                return null;
                            }

                            fileSystemEntry = new Interoperability.Domains.DataAccess.Model.File() { Hash = null, SignatureId = null, SignatureHash = null, VersionNumber = 0, Length = file.Length, Type = FileSystemEntryType.File };
                        }
                        else if (physicalFileSystemEntry is System.IO.DirectoryInfo folder)
                        {
                            if (!folder.Exists)
                            {
                                IRuntimeInfo.CentralLoggerS.LogWarning($"The physical folder doesn't exist anymore: '{physicalFileSystemEntry.FullName}'!");
                                return null;
                            }

                            fileSystemEntry = new Folder() { IsKnownFolder = false, IsPolicyFolder = false, Type = FileSystemEntryType.Folder, };
                        }

                        fileSystemEntry.Id = default;
                        fileSystemEntry.Name = physicalFileSystemEntry.Name;
                        fileSystemEntry.Extension = physicalFileSystemEntry.Extension;
                        fileSystemEntry.Path = physicalFileSystemEntry.FullName;
                        fileSystemEntry.ManagedType = ManagedFileSystemEntryType.Active;
                        fileSystemEntry.MonitoringStatus = entryProfile.MonitoringStatus;
                        fileSystemEntry.PersistencyStatus = entryProfile.PersistencyStatus;
                        fileSystemEntry.SynchronizationStatus = entryProfile.SynchronizationStatus;
                        fileSystemEntry.CloudId = default;
                        fileSystemEntry.ParentId = entryProfile.ParentId;
                        fileSystemEntry.MonitoredFolderId = entryProfile.MonitoredFolderId;
                        fileSystemEntry.DeletedAt = default;
                        fileSystemEntry.SynchedAt = default;
                        try
                        {
                            // Reading a time can throw; the fallback then uses the GetCreationTime
                            // extension instead. The same pattern is used for the last write time.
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
                catch (Exception ex)
                {
                    // Building the message reads FullName, which can itself throw, for example on
                    // a null entry. The inner catch then logs again without the path.
                    try
                    {
                        IRuntimeInfo.CentralLoggerS.LogError(ex, $"Unable to create index item for filesystem entry: '{physicalFileSystemEntry.FullName}'!");
                    }
                    catch (Exception exx)
                    {
                        IRuntimeInfo.CentralLoggerS.LogError(exx, $"Unable to create index item for filesystem entry!");
                    }
                    return null;
                }
                return fileSystemEntry;
            }

            // When no profile is given, a default one is created, and that one instance is applied
            // to every entry in this call.
            entryProfileToApply ??= new();

            // Only descriptors without a managed entry are selected, and they are copied to a list
            // first. A later call therefore fills only the entries that failed before and were
            // left null.
            var unwrappedList = dictionary.Where(item => item.ManagedEntry == null).ToList();
            for (int i = 0; i < unwrappedList.Count; i++)
            {
                var pfsEntry = unwrappedList[i];
                // The result is stored in the descriptor itself. The method returns nothing, so
                // callers read the new entries from the sequence they passed in.
                pfsEntry.ManagedEntry = CreateManagedFileSystemEntryInternal(pfsEntry.PhysicalEntry, entryProfileToApply);
            }
        }
    }
}
