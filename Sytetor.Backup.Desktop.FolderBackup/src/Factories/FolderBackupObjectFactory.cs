/*
 * Turns local paths and file-system info into data-access File and Folder records, and builds the
 * DTOs and requests used by folder backup. File creation goes through a chain of overloads. A
 * string path becomes a FileInfo, and a FileInfo without a flag gets one from IsIgnoredFile. Every
 * call ends at the FileInfo-plus-flag overload, which fills the record. Folder creation follows
 * the same route, from a path through DirectoryInfo. The class declares no fields, so its methods
 * can be called in any order.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

using System;
using System.Collections.Generic;
using System.IO;

namespace Sytetor.Backup.Desktop.FolderBackup.Factories
{
    using FileSystemEntry = Interoperability.Domains.FileSystem.Model.FileSystemEntry;
    using ManagedFileSystemEntry = Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;
    using FileInfo = System.IO.FileInfo;
    using FileVersion = Interoperability.Domains.FolderBackup.Model.FileVersion;

    public class FolderBackupObjectFactory
        : ObjectFactory,
          IFolderBackupObjectFactory
    {
        #region Implementation

        /// <summary>
        /// FileInfo resolves a relative path against the current directory, so the record's Path is
        /// always absolute.
        /// </summary>
        public Interoperability.Domains.DataAccess.Model.File CreateFile(string path)
        {
            var fileInfo = new FileInfo(path);

            return
                this.CreateFile(fileInfo);
        }

        /// <summary>
        /// For callers that already know the ignore state; this skips the IsIgnoredFile check.
        /// </summary>
        public Interoperability.Domains.DataAccess.Model.File CreateFile(string path, bool isIgnoredFile)
        {
            var fileInfo = new FileInfo(path);

            return
                this.CreateFile(fileInfo, isIgnoredFile);
        }

        /// <summary>
        /// The ignore flag comes from the IsIgnoredFile extension, called here with three true
        /// arguments.
        /// </summary>
        public Interoperability.Domains.DataAccess.Model.File CreateFile(FileInfo fileInfo)
        {
            var isIgnoredFile = fileInfo.IsIgnoredFile(true, true, true);

            return
                this.CreateFile(fileInfo, isIgnoredFile);
        }

        /// <summary>
        /// Reading FileInfo.Length throws FileNotFoundException when the file does not exist, so
        /// the file must exist when this runs. Every record is marked as a backup-managed,
        /// cloud-backed file. Only the monitoring status varies: ExcludedByConfiguration when
        /// ignored, Monitored otherwise.
        /// </summary>
        public Interoperability.Domains.DataAccess.Model.File CreateFile(FileInfo fileInfo, bool isIgnoredFile)
        {
            var file =
                new Interoperability.Domains.DataAccess.Model.File()
                {
                    CreatedAt = fileInfo.GetCreationTime(),
                    ModifiedAt = fileInfo.GetLastWriteTime(),
                    Extension = fileInfo.Extension,
                    Name = fileInfo.Name,
                    Path = fileInfo.FullName,
                    Length = fileInfo.Length,
                    Type = FileSystemEntry.FileSystemEntryType.File,
                    ManagedType = ManagedFileSystemEntry.ManagedFileSystemEntryType.Backup,
                    PersistencyStatus = ManagedFileSystemEntry.ManagedFileSystemEntryPersistencyStatus.CloudBacked,
                    MonitoringStatus = isIgnoredFile ? ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.ExcludedByConfiguration : ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored
                };

            return
                file;
        }

        /// <summary>
        /// VersionNumber is narrowed to int by an explicit cast. VersionDate is copied as is.
        /// </summary>
        public FileVersion CreateFileVersion(FileVersionInfo versionInfo)
        {
            var fileVersion =
                new FileVersion()
                {
                    VersionDate = versionInfo.VersionDate,
                    VersionNumber = (int)versionInfo.VersionNumber
                };

            return
                fileVersion;
        }

        /// <summary>
        /// As with CreateFile(string), the path is not checked for existence before the
        /// DirectoryInfo is built.
        /// </summary>
        public Folder CreateFolder(string folderPath)
        {
            var dirInfo = new DirectoryInfo(folderPath);

            return
                this.CreateFolder(dirInfo);
        }

        /// <summary>
        /// FullName keeps a trailing separator given in the path. For example, "C:\Data\" trims to
        /// "C:\Data", so the stored path is the same with or without it. For the root "C:\", both
        /// FullName and Name trim to "C:". Only Path.DirectorySeparatorChar is trimmed, not the
        /// alternate separator. Unlike files, folders get no ignore check and always start as
        /// Monitored. ManagedType and PersistencyStatus are left at their defaults.
        /// </summary>
        public Folder CreateFolder(DirectoryInfo dirInfo)
        {
            var folder =
                new Folder()
                {
                    Path = dirInfo.FullName.TrimEnd(Path.DirectorySeparatorChar),
                    Name = dirInfo.Name.TrimEnd(Path.DirectorySeparatorChar),
                    Type = FileSystemEntry.FileSystemEntryType.Folder,
                    CreatedAt = dirInfo.GetCreationTime(),
                    ModifiedAt = dirInfo.GetLastWriteTime(),
                    MonitoringStatus = ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored
                };

            return
                folder;
        }

        /// <summary>
        /// Origin is Cloud when the folder is a service folder or its path starts with
        /// IRuntimeInfo.WorkspacePathS; otherwise it is LocalUser. String.StartsWith(string)
        /// compares case-sensitively by culture, so a path that differs from the workspace path
        /// only in case counts as LocalUser.
        /// </summary>
        public MonitoredFolder CreateMonitoredFolder(Folder folder)
        {
            return
                new MonitoredFolder()
                {
                    Id = folder.Id,
                    IsFromPolicy = folder.IsPolicyFolder,
                    Name = folder.Name,
                    Path = folder.Path,
                    MonitoringStatus = (int)folder.MonitoringStatus,
                    Origin =
                        folder.IsServiceFolder || folder.Path.StartsWith(IRuntimeInfo.WorkspacePathS)
                        ? AssetOrigin.Cloud
                        : AssetOrigin.LocalUser
                };
        }

        /// <summary>
        /// No paging happens here. The caller passes the page already cut, together with its
        /// pagination details.
        /// </summary>
        public PaginationResponse<Interoperability.Domains.DataAccess.Model.File> CreateFilesPageResponse(IEnumerable<Interoperability.Domains.DataAccess.Model.File> files, PaginationInformation paginationInformation)
        {
            return
                new PaginationResponse<Interoperability.Domains.DataAccess.Model.File>()
                {
                    Objects = files,
                    PaginationInfo = paginationInformation
                };
        }

        /// <summary>
        /// Each argument maps to one property. folderName is stored as KnownFolderName, and it is
        /// set even when isKnownFolder is false.
        /// </summary>
        public AddFolderRequest CreateAddFolderRequest(string folderPath,
                                                       string folderName,
                                                       AssetOrigin origin,
                                                       bool isKnownFolder,
                                                       string knownFolderPath,
                                                       bool isPolicyFolder,
                                                       ActivityFireType synchronizationStartType)
        {
            return
                new AddFolderRequest()
                {
                    Path = folderPath,
                    IsKnownFolder = isKnownFolder,
                    KnownFolderName = folderName,
                    KnownFolderPath = knownFolderPath,
                    IsPolicyFolder = isPolicyFolder,
                    Origin = origin,
                    SynchronizationStartType = synchronizationStartType
                };
        }

        /// <summary>
        /// With only an id given, the request is not persisted and does remove the folder from the
        /// cloud.
        /// </summary>
        public RemoveFolderRequest CreateRemoveFolderRequest(long folderId, bool persist = false, bool removeFromCloud = true)
        {
            return
                new RemoveFolderRequest()
                {
                    FolderId = folderId,
                    Persist = persist,
                    RemoveFromCloud = removeFromCloud
                };
        }

        /// <summary>
        /// A new group starts with an empty set of sync event ids and AllUploadsSucceeded set to
        /// true. It therefore counts as successful until something sets that flag to false.
        /// </summary>
        public SynchronizationGroup CreateSynchronizationGroup(FolderSyncInputV2 folderSyncInput)
        {
            return
                new SynchronizationGroup()
                {
                    FolderSyncInput = folderSyncInput,
                    SyncEvents = new HashSet<Guid>(),
                    AllUploadsSucceeded = true
                };
        }

        #endregion Implementation
    }
}
