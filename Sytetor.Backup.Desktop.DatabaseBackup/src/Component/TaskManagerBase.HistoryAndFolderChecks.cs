/*
 * Pages stored database backup histories, checks whether a path is a root folder known to the
 * folder backup service, and pushes database backup item changes to the cloud API before saving
 * them locally. Each method resolves its repositories and API client from the shared lifetime
 * scope on every call. The folder backup service is the exception: it is resolved once and kept in
 * a field. Remote calls always come before the local repository update, so local rows reflect what
 * the API returned or accepted.
 */
using Autofac;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Task;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Utility;
using System.Linq.Expressions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public abstract partial class TaskManagerBase : EntityComponentBase<IDatabaseBackupContext>
    {
        #region Protected Methods

        /// <summary>
        /// Gets a page of database backup histories, optionally filtered by database backup task.
        /// </summary>
        protected async Task<PaginationResponse<DbBackupHistory>> GetDbBackupHistoriesAsync(long? databaseBackupTaskId,
            PaginationRequest paginationRequest)
        {
            // The count uses this directly resolved repository, while the page query below goes
            // through a repository factory passed to ScopeAsync. The same filter is used for both,
            // so totalCount matches the rows being paged: a null task id matches every history,
            // and id 5 matches only histories whose item belongs to task 5.
            IDataEntityRepository<DbBackupHistory, long> dbBackupHistoryRepository =
                _lifetimeScope.Resolve<IDataEntityRepository<DbBackupHistory, long>>();
            Func<IDataEntityRepository<DbBackupHistory, long>> dbBackupHistoryRepositoryFactory =
                _lifetimeScope.Resolve<Func<IDataEntityRepository<DbBackupHistory, long>>>();

            // It counts all histories which match the task filter.
            int totalCount = await dbBackupHistoryRepository.CountAsync(std =>
                databaseBackupTaskId == default(long?) ||
                std.DatabaseBackupItem.DatabaseBackupTask.Id == databaseBackupTaskId);

            // It fetches the requested page of histories.
            IEnumerable<DbBackupHistory> dbBackupHistories =
                await dbBackupHistoryRepositoryFactory.ScopeAsync<DbBackupHistory, long>(repository =>
                    repository.FindAsync(
                        std => databaseBackupTaskId == default(long?) ||
                               std.DatabaseBackupItem.DatabaseBackupTask.Id == databaseBackupTaskId,
                        paginationRequest));

            // Page and PerPage come straight from the request, so the pagination information
            // describes the page that was asked for, together with the full filtered count.
            PaginationInformation paginationInformation = Context.ObjectFactory.CreatePaginationInformation(
                paginationRequest.Page, paginationRequest.PerPage, totalCount);

            return Context.ObjectFactory.CreateDbBackupHistoryPageResponse(dbBackupHistories, paginationInformation);
        }

        /// <summary>
        /// Returns true only when the trimmed path exactly equals a root folder path from the
        /// global query, compared ordinally and so case-sensitively: "C:\Data" does not match
        /// "c:\data". A null, empty or whitespace-only path becomes null and never matches.
        /// </summary>
        protected async Task<bool> IsFolderWatcherDirectoryAsync(string folderPath)
        {
            // It removes trailing whitespaces.
            folderPath = folderPath?.Trim();

            // It treats an empty path as no path.
            folderPath = string.IsNullOrEmpty(folderPath) ? null : folderPath;

            // The service is resolved lazily on first use and cached in the field for later calls.
            if (_folderBackupService == null)
                _folderBackupService = Context.Services.ServiceScope.Resolve<IFolderBackupService>();

            // It creates folder service request
            IServiceRequest<RootFoldersQuery> folderServiceRequest = _folderBackupService.Context.MessageFactory.CreateServiceRequest<
                RootFoldersQuery>(this,
                _folderBackupService.Context.MessageFactory.CreateRootFoldersQuery(AssetOriginFilter.Global));

            // It calls service to check out the folder.

            bool isWatched = (await _folderBackupService.GetRootFoldersAsync(
                folderServiceRequest)).Data.Any(folder => folderPath != null && folderPath.Equals(folder.FolderPath, StringComparison.Ordinal));

            // It sends the result of operation.
            return isWatched;
        }

        /// <summary>
        /// Set database backup items which has been prepared by API. 
        /// </summary>
        /// <param name="databaseBackupItems"> <see cref="DatabaseBackupItem"/> </param>
        /// <returns>
        /// Database backup items are prepared or not.
        /// </returns>
        protected async Task<bool> UpdateDatabaseBackupItemsStatusAsync(IEnumerable<DatabaseBackupItem> databaseBackupItems)
        {
            // The cloud id is taken from the first item's task, so the sequence must not be empty,
            // because First throws on an empty sequence. If the API reports failure, the method
            // returns before any item is touched.
            IDatabaseBackupApiClient databaseBackupApiClient = _lifetimeScope.Resolve<IDatabaseBackupApiClient>();
            IDataEntityRepository<DatabaseBackupItem, long> databaseBackupItemEntityRepository =
                _lifetimeScope.Resolve<IDataEntityRepository<DatabaseBackupItem, long>>();

            // It prepares database backup items by API. If item is not successful is returns false result.
            if (!await databaseBackupApiClient.PrepareDatabaseBackupItemsAsync(
                databaseBackupItems.First().DatabaseBackupTask.CloudId))
                return false;

            foreach (var databaseBackupItem in databaseBackupItems)
            {
                // Every item has its last error cleared, whichever task manager runs this.
                databaseBackupItem.LastErrorMessage = string.Empty;

                // USN task managers keep each item's current status; all other managers mark it
                // active with the current local time.
                if (!(this is USNTaskManager))
                {
                    databaseBackupItem.StatusType = Context.Data.Lookup.RowStatusTypeActive;
                    // The id is copied so the foreign key stays in step with the navigation
                    // property just assigned.
                    databaseBackupItem.StatusTypeId = databaseBackupItem.StatusType.Id;
                    databaseBackupItem.StatusDate = DateTime.Now;
                }

                // Items are updated one at a time, in order, and the repository result is not
                // inspected here.
                await databaseBackupItemEntityRepository.UpdateAsync(databaseBackupItem);
            }

            // True means the API preparation succeeded and every item has been passed to
            // UpdateAsync.
            return true;
        }

        /// <summary>
        /// Creates the item in the cloud when CloudId is still the default (0); otherwise sends a
        /// mapped update request. The local row is saved either way.
        /// </summary>
        protected async Task<bool> SetDatabaseBackupItemAsync(DatabaseBackupItem databaseBackupItem)
        {
            IDatabaseBackupApiClient databaseBackupApiClient = _lifetimeScope.Resolve<IDatabaseBackupApiClient>();
            IDataEntityRepository<DatabaseBackupItem, long> databaseBackupItemEntityRepository =
                _lifetimeScope.Resolve<IDataEntityRepository<DatabaseBackupItem, long>>();

            DatabaseBackupItemInfo? databaseBackupItemInfo = null;

            try
            {
                databaseBackupItemInfo = databaseBackupItem.CloudId == default ?
                    await databaseBackupApiClient.CreateDatabaseBackupItemAsync(databaseBackupItem) :
                    await databaseBackupApiClient.UpdateDatabaseBackupItemAsync(
                        Context.Mapper.Map<DatabaseBackupItemUpdateReqInfo>(databaseBackupItem));
            }
            catch (Exception exception)
            {
                // The exception is logged and not rethrown, so the local update below still runs
                // and the failure shows up only in the return value.
                Logger.LogError(exception, "Cloud side update of database backup item history failed!");
            }

            // When the cloud call failed, the existing CloudId is kept; otherwise the id returned
            // by the API replaces it.
            databaseBackupItem.CloudId = databaseBackupItemInfo?.Id ?? databaseBackupItem.CloudId;

            // UpdateAsync is evaluated first, so the local save always happens. The result is true
            // only if that save returned an entity and the cloud call produced item info.
            return await databaseBackupItemEntityRepository.UpdateAsync(databaseBackupItem) != null &&
                   databaseBackupItemInfo != null;
        }

        #endregion Protected Methods
    }
}
