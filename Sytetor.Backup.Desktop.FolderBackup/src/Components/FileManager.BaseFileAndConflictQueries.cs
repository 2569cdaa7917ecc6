/*
 * Reads and changes tracked File records through the file repository. The three queries each pass
 * a local selector to _fileRepository.Get, and the selector builds the query and turns it into a
 * list or array there. The queries list base files (active ones, or deleted and synced ones) with
 * optional paging, find monitored entries that share a CloudId, and look files up by exact path
 * with Parent loaded. DeleteAsync runs these steps in order: it updates a stored record, deletes
 * the exception's subject for monitored children, reloads the record with Parent, and then resets
 * it locally.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;

namespace Sytetor.Backup.Desktop.FolderBackup.Components;

public partial class FileManager : ComponentBase<IFolderBackupContext>, IFileManager, IExceptionProcessor<File>
{
    #region Exports

    public async Task<IEnumerable<File>> GetBaseFilesAsync(bool isDeleted = false, PaginationRequest? paginationRequest = null)
    {
        async Task<IEnumerable<File>> SelectorAsync(IRepository<File, long> repository)
        {
            // The deleted branch needs both DeletedAt and SynchedAt to be set, so deleted files
            // that are not yet synced are left out, and only this branch is sorted with the newest
            // deletion first.
            var files = isDeleted ? 
                    (await repository.QueryLazyAsync(f => f.DeletedAt != default && f.SynchedAt != default))
                        .OrderByDescending(deletedFile => deletedFile.DeletedAt) :
                    await repository.QueryLazyAsync(f => f.DeletedAt == default);

            var query = files;
            // Paging runs only when both Page and PerPage are positive, with Page counted from 1:
            // Page 3 and PerPage 20 skip 40 rows and take 20. A null request or a zero value
            // returns every match.
            if (paginationRequest is {Page: > 0, PerPage: > 0})
            {
                query = query
                    .Skip((paginationRequest.Page - 1) * paginationRequest.PerPage)
                    .Take(paginationRequest.PerPage);
            }

            return query.ToList();
        }

        return await _fileRepository!.Get<IEnumerable<File>>(SelectorAsync);
    }

    #endregion

    /// <summary>
    /// Nothing excludes the given file itself, so it is in the result when it is a MonitoredChild
    /// with that CloudId.
    /// </summary>
    public async Task<IEnumerable<File>> GetClashingConflictedFileCopies(File file)
    {
        async Task<IEnumerable<File>> SelectorAsync(IRepository<File, long> repository)
        {
            // Only monitored file entries (MonitoredChild) sharing the given file's CloudId count as
            // clashing copies.
            return (await repository.QueryLazyAsync(item => 
                item.ManagedType == ManagedFileSystemEntryType.MonitoredChild &&
                item.CloudId == file.CloudId)).ToArray();
        }

        return await _fileRepository!.Get<IEnumerable<File>>(SelectorAsync);
    }

    public async Task<IEnumerable<File>> FindByPathsAsync(params string[] pathsOfConcern)
    {
        async Task<IEnumerable<File>> SelectorAsync(IRepository<File, long> repository)
        {
            // Paths must match exactly, and with no paths the result is empty, because Contains
            // never succeeds.
            return (await repository.QueryLazyAsync(item => 
                    pathsOfConcern.Contains(item.Path),
                nameof(File.Parent))).ToList();
        }

        return await _fileRepository!.Get<IEnumerable<File>>(SelectorAsync);
    }

    public async Task<File> DeleteAsync(File? fileInternal, string? deleteReason, ActivityException<File> exception)
    {
        if (fileInternal != null)
        {
            Logger!.LogDebug("Deleting file: {fileInternal}. Case: {deleteReason}", fileInternal, deleteReason);

            // A default Id means the record was never stored, so the update is skipped.
            if (fileInternal.Id != default)
            {
                fileInternal = await _fileRepository!.UpdateAsync(fileInternal);
            }

            if (fileInternal.ManagedType is ManagedFileSystemEntryType.MonitoredChild)
            {
                // For monitored children, the subject of the passed exception is also deleted
                // through the three-argument overload.
                await DeleteAsync(exception.Subject, false, default);
            }

            // The reload brings back the stored state with Parent loaded, so the reset works on
            // the saved record.
            fileInternal = await _fileRepository!.GetAsync(fileInternal.Id, nameof(File.Parent));
            fileInternal = await ResetFileLocallyAsync(fileInternal!, deleteReason);
        }

        return fileInternal!;
    }

    /// <summary>
    /// A null argument is returned as is, with nothing logged or reset.
    /// </summary>
    public async Task<File?> ResetFileLocallyAsync(File fileInternal, string? resetReason)
    {
        if (fileInternal != null)
        {
            Logger!.LogDebug("Resetting local file: {fileInternal}. Case: {resetReason}", fileInternal, resetReason);

            fileInternal = await ResetFileLocallyAsync(fileInternal, true, default);

            return fileInternal;
        }

        return fileInternal;
    }

    public Task<File?> RebaseFileLocallyAsync(File? fileInternal, string? rebaseReason)
    {
        if (fileInternal == null)
        {
            return Task.FromResult(fileInternal);
        }

        // Only the in-memory SynchedAt is cleared here and nothing is saved, so the caller must
        // persist the returned instance for the change to last.
        Logger!.LogDebug("Rebasing local file: {fileInternal}. Case: {rebaseReason}", fileInternal, rebaseReason);

        //Will cause recreation
        fileInternal.SynchedAt = default;

        return Task.FromResult(fileInternal);
    }
}
