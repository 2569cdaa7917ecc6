/*
 * Schedules and deletes database backups. Scheduling looks up a normal-status task by id, then
 * returns null. Deletion loads the item's normal-status history rows in a scoped repository, marks
 * each one deleted, and then marks the item deleted with the current local time.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class USNTaskManager : TaskManagerBase
    {
        public async Task<TaskBase> ScheduleBackup(long databaseBackupTaskId)
        {
            #region Validate
            
            // Matches only rows with normal status. FirstOrDefaultAsync gives null when the id is
            // absent or the task is not in normal status.
            var asd = await _databaseBackupTaskRepository.GetQuery().Where(q => q.RowStatusTypeId == Context.Data.Lookup.RowStatusNormal.Id && q.Id == databaseBackupTaskId).FirstOrDefaultAsync();

            #endregion
            

            return null;
        }

        public async Task DeleteBackup(DatabaseBackupItem databaseBackupItem)
        {
            // The histories are read through a scoped repository, but the updates below go through
            // the class-level repositories.
            var dbBackupHistories = await _dbBackupHistoryRepositoryFactory.ScopeAsync(async repository =>
            {
                return await repository.GetQuery().Where(q => q.RowStatusTypeId == Context.Data.Lookup.RowStatusNormal.Id && q.DatabaseBackupItemId == databaseBackupItem.Id).ToListAsync();
            });

            foreach (var dbBackupHistory in dbBackupHistories)
            {
                // The navigation references are cleared so that the update depends on the id
                // values set here.
                dbBackupHistory.RowStatusType = null;
                dbBackupHistory.RowStatusTypeId = Context.Data.Lookup.DatabaseBackupStatusDeleted.Id;
                dbBackupHistory.DatabaseBackupItem = null;
                await _dbBackupHistoryRepository.UpdateAsync(dbBackupHistory);
            }
            
            
            databaseBackupItem.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusDeleted.Id;
            databaseBackupItem.StatusType = Context.Data.Lookup.DatabaseBackupStatusDeleted;
            // DateTime.Now records local time, not UTC.
            databaseBackupItem.StatusDate = DateTime.Now;
            await _databaseBackupItemRepository.UpdateAsync(databaseBackupItem);
        }
    }
}
