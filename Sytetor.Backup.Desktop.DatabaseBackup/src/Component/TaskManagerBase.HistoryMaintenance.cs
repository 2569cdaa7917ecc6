/*
 * Two private maintenance steps of the task manager: one removes local backup history rows that
 * started seven or more days ago, and the other builds a history record for a backup item, sends
 * it to the remote API and then saves a local copy. Both methods resolve their repositories and
 * client from _lifetimeScope on every call. Cleanup errors are logged and swallowed, but the
 * creation path lets exceptions reach its caller.
 */
using System.Linq.Expressions;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public abstract partial class TaskManagerBase : EntityComponentBase<IDatabaseBackupContext>
    {
        #region Private Methods

        private async Task ClearDatabaseBackupTaskHistories()
        {
            try
            {
                // The cutoff uses local time, and the query's <= means a row whose StartTime
                // equals the cutoff exactly is also deleted.
                DateTime dateLimit = DateTime.Now - TimeSpan.FromDays(7);

                var repositoryFactory = _lifetimeScope.Resolve<Func<IDataEntityRepository<DbBackupHistory, long>>>();
                var repository = _lifetimeScope.Resolve<IDataEntityRepository<DbBackupHistory, long>>();

                // The query runs inside a scoped repository obtained from the factory, while the
                // delete below goes through the separately resolved repository.
                var histories = await repositoryFactory.ScopeAsync<DbBackupHistory, long>(async (scopedRepository) =>
                {
                    return (await scopedRepository
                    .QueryLazyAsync(dbBH => dbBH.StartTime <= dateLimit)).ToList();
                });

                // Navigation references are cleared so the entities passed to the other repository
                // no longer point at related objects loaded by the query.
                foreach (var x in histories)
                {
                    x.StatusType = null;
                    x.RowStatusType = null;
                    x.DatabaseBackupItem = null;
                }

                await repository.DeleteRangeAsync(histories);
            }
            catch (Exception ex)
            {
                // Because the failure is only logged, callers never see an exception from cleanup.
                Logger.LogError(ex, "Error clearing database item history!");
            }
        }

        private async Task<bool> SetDatabaseBackupItemHistory(DatabaseBackupItemHistoryCreateRequestData databaseBackupItemHistoryCreateRequestData)
        {
            var databaseBackupItemRepository = _lifetimeScope.Resolve<IDataEntityRepository<DatabaseBackupItem, long>>();
            var databaseBackupHistoryRepository = _lifetimeScope.Resolve<IDataEntityRepository<DbBackupHistory, long>>();
            var databaseApiClient = _lifetimeScope.Resolve<IDatabaseBackupApiClient>();

            // The loaded item is passed to the factory as is, without a null check.
            var databaseBackupItem = await databaseBackupItemRepository.GetAsync(databaseBackupItemHistoryCreateRequestData.DatabaseBackupItemId);

            var databaseBackupItemHistoryData = Context.ObjectFactory.CreateDatabaseBackupHistory(
                databaseBackupItem,
                databaseBackupItemHistoryCreateRequestData.StartTime,
                databaseBackupItemHistoryCreateRequestData.DurationInSeconds,
                databaseBackupItemHistoryCreateRequestData.Length,
                databaseBackupItemHistoryCreateRequestData.Message,
                databaseBackupItemHistoryCreateRequestData.StatusType,
                databaseBackupItemHistoryCreateRequestData.Progress,
                Context.Data.Lookup.RowStatusTypeActive
            );

            // The API call comes before the local save, so if it throws, nothing is stored
            // locally; its return value is not used.
            await databaseApiClient.CreateDatabaseBackupItemHistoryAsync(databaseBackupItemHistoryData);

            // These resets on the already-sent object mean the local row is saved with a zero
            // CloudId and no item reference.
            databaseBackupItemHistoryData.CloudId = 0;

            databaseBackupItemHistoryData.DatabaseBackupItem = null;

            var databaseBackupHistory = await databaseBackupHistoryRepository.CreateAsync(databaseBackupItemHistoryData);

            // Returns true whenever no exception occurred; the created entity is not used.
            return true;
        }

        #endregion
    }
