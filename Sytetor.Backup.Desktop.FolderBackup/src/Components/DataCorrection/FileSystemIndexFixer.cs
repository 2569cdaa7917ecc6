/*
 * Finds File and Folder records in the local index that share a path and collapses each set to one
 * survivor. Files are handled first: a survivor is picked by a ranked preference, and the rest are
 * deleted in the cloud when they carry a different cloud id, then deleted locally. Folders follow
 * the same pattern, but the children of each discarded folder are moved under the survivor before
 * the discarded folder rows are removed with a raw SQL delete. An exception outside the folder-row
 * helper ends the remaining pass, is logged, and the method still returns true.
 */
using System.Runtime.CompilerServices;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.FolderBackup.V2;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;

namespace Sytetor.Backup.Desktop.FolderBackup.Components.DataCorrection;

public class FileSystemIndexFixer : ComponentBase<IFileSystemContext>, IFileSystemIndexFixer
{
    private readonly IDataEntityRepository<File, long> _fileRepository;
    private readonly IDataEntityRepository<Folder, long> _folderRepository;
    private readonly IFileManager _fileManager;
    private readonly IFolderManagerV2 _folderManager;

    public FileSystemIndexFixer(ILifetimeScope lifetimeScope, IDataEntityRepository<File, long> fileRepository, IDataEntityRepository<Folder, long> folderRepository, IFileManager fileManager, IFolderManagerV2 folderManager)
        : base(lifetimeScope)
    {
        _fileRepository = fileRepository;
        _folderRepository = folderRepository;
        _fileManager = fileManager;
        _folderManager = folderManager;
    }

    public async Task<bool> FixCorruptDataAsync()
    {
        try
        {
            Logger.LogDebug("Duplicate file/folder check started..");
            // SQL picks the id of every File row whose stored Path occurs more than once, so files
            // with a unique Path never enter the loop below.
            var duplicateFileIds = (await _fileRepository.ExecuteSqlQueryAsync<long>(@"select Id from File where Path in (select Path from File group by Path having count(Path) > 1 order by Path);")).ToArray();

            var files = await _fileRepository.GetAllLazyAsync();
            var duplicateFiles = files.Where(file => duplicateFileIds.Contains(file.Id)).ToList();
            // Groups are built in memory by the path's string form, and only from rows whose ids
            // the SQL query returned.
            var duplicateFileGroups = duplicateFiles.GroupBy(file => file.Path.ToPathString()).ToList();

            Logger.LogDebug("Number of duplicate files {duplicateFileGroups} in {duplicateFileGroupsCount} groups..", duplicateFileGroups.SelectMany(group => group).Count(), duplicateFileGroups.Count);
            int fileGroupIndex = 0;
            foreach (var duplicateFileGroup in duplicateFileGroups)
            {
                Logger.LogDebug("Processing duplicate file group ({fileGroupIndex}/{duplicateFileGroupsCount}): {duplicateFileGroupKey}. Number of files in group: {duplicateFileGroupCount}", ++fileGroupIndex, duplicateFileGroups.Count, duplicateFileGroup.Key, duplicateFileGroup.Count());
                // The tiers are tried in order, and the first that yields a file wins: synced and
                // not deleted, with the latest SynchedAt; then any synced, with the latest
                // SynchedAt; then the highest CloudId; then not deleted, with the highest Id; then
                // the highest Id. Example: A is synced at 10:00 but deleted, and B is synced at
                // 09:00 and not deleted. B wins in the first tier even though A synced later.
                var favouredFile = duplicateFileGroup
                                       .Where(file => file is { SynchedAt: not null, DeletedAt: null }).MaxBy(file => file.SynchedAt)
                                   ?? duplicateFileGroup
                                       .Where(file => file.SynchedAt != null).MaxBy(file => file.SynchedAt)
                                   ?? duplicateFileGroup
                                       .Where(file => file is { CloudId: not null }).MaxBy(file => file.CloudId)
                                   ?? duplicateFileGroup
                                       .Where(file => file is { DeletedAt: null }).MaxBy(file => file.Id)
                                   ?? duplicateFileGroup.MaxBy(file => file.Id);
                if (favouredFile is not null)
                {
                    Logger.LogDebug("{favouredFile} is the favoured one in duplicate file group: {duplicateFileGroupKey}", favouredFile, duplicateFileGroup.Key);
                    var filesToDelete = duplicateFileGroup.Except(new[] { favouredFile });
                    foreach (var fileToDelete in filesToDelete)
                    {
                        // A cloud delete is issued only when the discarded file has its own cloud
                        // id that differs from the survivor's. If the two share a cloud id, a
                        // cloud delete would also remove the survivor's remote copy, so only the
                        // local delete runs.
                        if (fileToDelete.CloudId is not null && fileToDelete.CloudId != favouredFile.CloudId)
                        {
                            await _fileManager.DeleteAsync(fileToDelete);
                        }

                        await _fileManager.DeleteFromLocalAsync(fileToDelete, true);
                    }

                    continue;
                }

                Logger.LogWarning("Unable to determine the favoured file in duplicate file group: {duplicateFileGroup.Key}! Deleting all files locally..", duplicateFileGroup.Key);

                foreach (var file in duplicateFileGroup)
                {
                    await _fileManager.DeleteFromLocalAsync(file, true);
                }
            }

            // Folders are loaded after the file pass has finished. They are grouped by Path
            // directly, and only groups with more than one entry are kept.
            var folders = await _folderRepository.GetAllAsync();
            var duplicateFolderGroups = folders
                .GroupBy(folder => folder.Path)
                .Where(folders => folders.Count() > 1)
                .ToList();

            Logger.LogDebug("Number of duplicate folders {duplicateFolderGroupCount} in {duplicateFolderGroupsCount} groups..", duplicateFolderGroups.SelectMany(group => group).Count(), duplicateFolderGroups.Count);
            int folderGroupIndex = 0;
            foreach (var duplicateFolderGroup in duplicateFolderGroups)
            {
                Logger.LogDebug("Processing duplicate folder group ({folderGroupIndex}/{duplicateFolderGroupsCount}): {duplicateFolderGroupKey}. Number of folders in group: {duplicateFolderGroupCount}", ++folderGroupIndex, duplicateFolderGroups.Count, duplicateFolderGroup.Key, duplicateFolderGroup.Count());

                // Folder tiers differ from file tiers because SynchedAt is not considered: cloud
                // id and not deleted, highest Id; then any cloud id, highest CloudId; then not
                // deleted, highest Id; then highest Id.
                var favouredFolder = duplicateFolderGroup
                                         .Where(folder => folder is { CloudId: not null, DeletedAt: null })
                                         .MaxBy(folder => folder.Id)
                                     ?? duplicateFolderGroup
                                         .Where(folder => folder is { CloudId: not null })
                                         .MaxBy(folder => folder.CloudId)
                                     ?? duplicateFolderGroup
                                         .Where(folder => folder is { DeletedAt: null })
                                         .MaxBy(folder => folder.Id)
                                     ?? duplicateFolderGroup
                                         .MaxBy(folder => folder.Id);
                if (favouredFolder is not null)
                {
                    Logger.LogDebug("{favouredFolder} is the favoured one in duplicate folder group: {duplicateFolderGroupKey}", favouredFolder, duplicateFolderGroup.Key);

                    // The merge proceeds only when the repository still returns a row for the
                    // survivor's id. Otherwise the whole group is left untouched and the loop
                    // moves on.
                    if (await _folderRepository.GetAsync(favouredFolder.Id) is { })
                    {
                        // The survivor is written back with the group key as its Path before any
                        // of its duplicates are changed.
                        favouredFolder.Path = duplicateFolderGroup.Key;
                        await _folderRepository.UpdateAsync(favouredFolder);

                        var others = duplicateFolderGroup.Except(new[] { favouredFolder }).ToList();
                        var othersIds = others.Select(folder => folder.Id).ToHashSet();

                        // The direct children of every discarded folder are collected by ParentId,
                        // using a hash set of the discarded ids.
                        var othersSubFolders = (await _folderRepository.QueryLazyAsync(folder => folder.ParentId.HasValue && othersIds.Contains(folder.ParentId.Value))).ToList();
                        var othersSubFiles = (await _fileRepository.QueryLazyAsync(file => file.ParentId.HasValue && othersIds.Contains(file.ParentId.Value))).ToList();

                        foreach (var ossb in othersSubFiles)
                        {
                            ossb.ParentId = favouredFolder.Id;
                            // Children take the survivor's id as their monitored folder when the
                            // survivor is a monitored root; otherwise they inherit the survivor's
                            // own MonitoredFolderId. Example: a root survivor with id 7 gives
                            // children ParentId 7 and MonitoredFolderId 7. A non-root survivor
                            // with id 7 and MonitoredFolderId 3 gives children ParentId 7 and
                            // MonitoredFolderId 3.
                            ossb.MonitoredFolderId = favouredFolder.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredRoot ? favouredFolder.Id : favouredFolder.MonitoredFolderId;
                        }

                        foreach (var ossb in othersSubFolders)
                        {
                            ossb.ParentId = favouredFolder.Id;
                            ossb.MonitoredFolderId = favouredFolder.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredRoot ? favouredFolder.Id : favouredFolder.MonitoredFolderId;
                        }

                        // The re-parented subfolders are persisted before the loop below deletes
                        // their old parents, so their ParentId already points at the survivor when
                        // the old rows go.
                        await _folderRepository.UpdateRangeAsync(othersSubFolders);
                        Logger.LogDebug("Subfolders updated: \n{othersSubFolders}", string.Join("\n\t", othersSubFolders));

                        foreach (var folderToDelete in others)
                        {
                            // Same rule as for files: a cloud delete is issued only for a
                            // distinct, non-null cloud id, and the local row is removed in every
                            // case.
                            if (folderToDelete.CloudId is not null && folderToDelete.CloudId != favouredFolder.CloudId)
                            {
                                await _folderManager.DeleteAsync(folderToDelete, true);
                            }

                            await DeleteFromLocalWithChildrenAsync(folderToDelete);
                        }

                        Logger.LogDebug("Folders deleted: \n{others}", string.Join("\n\t", others));
                    }

                    continue;
                }

                Logger.LogDebug("Unable to determine the favoured folder in duplicate folder group: {duplicateFolderGroupKey}. Deleting all folders in duplicate group locally...", duplicateFolderGroup.Key);
                // In this branch only folders that have a MonitoredFolderId are deleted locally.
                // Folders without one stay.
                foreach (var folder in duplicateFolderGroup.Where(folder => folder.MonitoredFolderId is not null))
                {
                    await DeleteFromLocalWithChildrenAsync(folder);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Duplication resolve failed!");
        }

        // The result is true whether or not an exception was caught above.
        return true;
    }

    /// <summary>
    /// Sets DeletedAt on the passed instance if it is unset, then issues one raw SQL delete for
    /// that folder's row by Id through the file repository. Failures are logged and swallowed, so
    /// the caller's loop keeps going with the next folder.
    /// </summary>
    private async Task DeleteFromLocalWithChildrenAsync(Folder parentFolder)
    {
        try
        {
            var startDateTime = DateTime.Now;
            // An existing DeletedAt is kept; only a null one receives the start time. This change
            // is made on the in-memory object only.
            parentFolder.DeletedAt ??= startDateTime;
            // Id is a long, so the interpolation produces a plain numeric literal in the SQL text.
            var queryString = $@"delete from Folder where Id = {parentFolder.Id};";
            await _fileRepository.ExecuteSqlCommandAsync(queryString);
            // The logged duration runs from the start timestamp to after the delete command
            // completes.
            Logger.LogInformation("Folder local delete completed. Folder: {parentFolderId}-{parentFolderPath}, Took: {timeSpan}", parentFolder.Id, parentFolder.Path, DateTime.Now - startDateTime);
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, "Folder local delete failed! Folder: {Id}-{BackupFolderPath}", parentFolder.Id, parentFolder.Path);
        }
    }
}
