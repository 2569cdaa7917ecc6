using System;
using System.Collections.Generic;
using System.Linq;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class TaskManager : TaskManagerBase, ITaskManager
    {
        #region Task (Backup Task) Methods

        /// <summary>
        /// Creates a DatabaseBackupTask entity for a Database Backup action and saves to the Database.
        /// </summary>
        /// <returns>DatabaseBackupTask entity for Database Backup action</returns>
        public async Task<TaskBase> CreateDatabaseBackupTaskAsync()
        {
            var complete = new DatabaseBackupTask();
            // The entity returned by AddAsync is returned to the caller instead of the local
            // instance.
            var task = await _taskRepository.AddAsync(complete);
            return task;
        }

        #endregion
        #region DataBase Backup Methods

        /// <summary>
        /// Cancels DatabaseBackupHistoryItems for a given collection of DatabaseBackupItems.
        /// </summary>
        /// <param name="databaseBackupItems">DatabaseBackupItems to be used for determining which database backup history items to cancel.</param>
        public async Task DatabaseBackupHistoryItemsCancelBy(IEnumerable<DatabaseBackupItem> databaseBackupItems)
        {
            // The item ids are joined with commas into the SQL IN list, and the sequence is
            // enumerated only here.
            var ids = string.Join(',', databaseBackupItems.Select(item => item.Id));

            // History rows are marked before their backup items, and both statements take the same
            // ids list.
            string deleteQuery = $@"
update DbBackupHistory set RowStatusTypeId = {Context.Data.Lookup.DatabaseBackupStatusDeleted.Id} 
where DatabaseBackupItemId in ({ids})";
            string deleteDatabaseBackupItemQuery = $@"
update DatabaseBackupItem set StatusTypeId = {Context.Data.Lookup.DatabaseBackupStatusDeleted.Id} 
where Id in ({ids})";
            await _databaseBackupItemRepository.ExecuteSqlCommandAsync(deleteQuery);
            await _databaseBackupItemRepository.ExecuteSqlCommandAsync(deleteDatabaseBackupItemQuery);
        }

        /// <summary>
        ///  Ensures to update relevant records (DatabaseBackupHistory and DatabaseBackupItems) as cancelled when database backup action is cancelled.
        /// </summary>
        /// <param name="databaseBackupItem">DatabaseBackupItem suggesting the current scope database-backup action.</param>
        public async Task CancelDatabaseBackup(DatabaseBackupItem databaseBackupItem)
        {
            // Histories are read through a short-lived scoped repository, while the updates below
            // go through _dbBackupHistoryRepository.
            var dbBackupHistories = await _dbBackupHistoryRepositoryFactory.ScopeAsync(async repo =>
            {
                return await repo.GetListAsync(x => x.DatabaseBackupItemId == databaseBackupItem.Id);
            });
            
            foreach (var item in dbBackupHistories)
            {
                // Navigation properties are cleared so the update persists only the foreign key
                // values set here and does not also attach or modify the related status and backup
                // item entities.
                item.RowStatusType = null;
                item.RowStatusTypeId = Context.Data.Lookup.DatabaseBackupStatusDeleted.Id;
                item.DatabaseBackupItem = null;

                await _dbBackupHistoryRepository.UpdateAsync(item);
            }

            databaseBackupItem.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusDeleted.Id;
            // The id and the navigation are set to the same lookup entry so that neither one
            // contradicts the other when the item is saved.
            databaseBackupItem.StatusType = Context.Data.Lookup.DatabaseBackupStatusDeleted;
            // StatusDate uses local time, not UTC.
            databaseBackupItem.StatusDate = DateTime.Now;
            await _databaseBackupItemRepository.UpdateAsync(databaseBackupItem);
        }

        #endregion
    }
}
