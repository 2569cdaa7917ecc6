/*
 * Declares builders for folder-backup model objects from paths, System.IO directory and file
 * infos, and cloud version and sync data. In this file FileInfo is System.IO.FileInfo, but
 * FileVersion is the folder-backup model type. CreateFileVersion therefore turns an API
 * FileVersionInfo into that model. The requests it builds feed IFolderBackupService:
 * AddFolderRequest goes to AddAsync and RemoveFolderRequest to RemoveAsync.
 */
using System.Collections.Generic;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Folder = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Folder;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileInfo = System.IO.FileInfo;
using FileVersion = Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model.FileVersion;
using System.IO;
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Factory
{
    public interface IFolderBackupObjectFactory : IObjectFactory
    {
        FileVersion CreateFileVersion(FileVersionInfo versionInfo);
        Folder CreateFolder(string folderPath);
        MonitoredFolder CreateMonitoredFolder(Folder folder);
        Folder CreateFolder(DirectoryInfo dirInfo);
        /// <summary>
        /// Each CreateFile source, path or FileInfo, has a twin overload that also takes an
        /// isIgnoredFile flag.
        /// </summary>
        File CreateFile(string path);
        File CreateFile(string path, bool isIgnoredFile);
        File CreateFile(FileInfo fileInfo);
        File CreateFile(FileInfo fileInfo, bool isIgnoredFile);
        PaginationResponse<File> CreateFilesPageResponse(IEnumerable<File> files, PaginationInformation paginationInformation);
        /// <summary>
        /// All parameters are positional and several are adjacent bools, so the argument order must
        /// match exactly.
        /// </summary>
        AddFolderRequest CreateAddFolderRequest(string folderPath, string folderName, AssetOrigin origin, bool isKnownFolder, string knownFolderPath, bool isPolicyFolder, ActivityFireType synchronizationStartType);
        /// <summary>
        /// With only an id, persist is false and removeFromCloud is true.
        /// </summary>
        RemoveFolderRequest CreateRemoveFolderRequest(long folderId, bool persist = false, bool removeFromCloud = true);
        SynchronizationGroup CreateSynchronizationGroup(FolderSyncInputV2 folderSyncInput);
    }
}
