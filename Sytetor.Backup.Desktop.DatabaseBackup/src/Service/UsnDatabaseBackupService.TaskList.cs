/*
 * Builds one summary for each enabled database backup task and adds counts of its USN download
 * queue items by icon state. Tasks come from the task manager and download items from the USN
 * backup downloader, and the two are matched on each item's BackupTaskId. When the request's flag
 * is true, download counts are computed again for tasks that have download items. Backup queue
 * counts are then taken from the newest run-bag entry for each task. The list is returned through
 * TryServiceResponseAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using AutoMapper;
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Behavior;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System.Collections.Concurrent;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Autofac.Core;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Service
{
    public partial class UsnDatabaseBackupService : Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service.ServiceBase<IDatabaseBackupContext>, IUsnDatabaseBackupService
    {
        public async Task<IServiceResponse<IEnumerable<UsnDbBackupTaskSummary>>> GetUsnDbBackupTaskListAsync(IServiceRequest<bool> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // All database backup tasks are read first; disabled ones are dropped in the loop
                // below.
                var backupTasks = await this._taskManager.GetDatabaseBackupTasksAsync();

                // May be null, so every use below checks it before querying.
                var usnBackupDownloaderItems = await this._usnBackupDownloader.GetUsnBackupFileDownloaderItems();

                var result = new List<UsnDbBackupTaskSummary>();

                var downloaderItemsOnBagCollection = new List<Guid>();
                // Only enabled tasks get a summary, so later steps that match by summary Id never
                // reach a disabled task.
                foreach (var backupTask in backupTasks.Where(bt => bt.IsBackupEnabled))
                {
                    var item = this.Context.Mapper.Map<UsnDbBackupTaskSummary>(backupTask);
                    
                    if (usnBackupDownloaderItems != null)
                    {
                        // The query is deferred, so it runs again for each count below. Example:
                        // this task's items with two Current, one Finished and one Error give
                        // counts 2, 1 and 1; items in any other state add to no count.
                        var query =  usnBackupDownloaderItems.Where(usn => usn.ServiceRequestData.BackupTaskId == backupTask.Id);

                        item.CurrentDownloadingCountOnQueue = query.Where(usn => usn.IconState == Sytetor.Backup.Desktop.Interoperability.Domains.Common.IconState.Current).Count();
                        item.CurrentDownloadCompletedCountOnQueue = query.Where(usn => usn.IconState == Sytetor.Backup.Desktop.Interoperability.Domains.Common.IconState.Finished).Count();
                        item.CurrentDownloadInErrorCountOnQueue = query.Where(usn => usn.IconState == Sytetor.Backup.Desktop.Interoperability.Domains.Common.IconState.Error).Count();

                        downloaderItemsOnBagCollection.AddRange(query.Select(usn => usn.Id).ToList());
                    }

                    result.Add(item);
                }

                // The boolean request data turns on the extra pass; when it is false, only the
                // counts from the loop above are returned.
                if(request.Data)
                {
                    // Notificaitons For download operation
                    if (usnBackupDownloaderItems != null && usnBackupDownloaderItems.Any())
                    {
                        var grpForDownload = usnBackupDownloaderItems.GroupBy(usn => usn.ServiceRequestData.BackupTaskId).Select(grp => grp.Key).ToList();
                        var tasksFroDownload = result.Where(t => grpForDownload.Contains(t.Id)).ToList();

                        foreach (var backupTask in tasksFroDownload)
                        {
                            var query = usnBackupDownloaderItems.Where(usn => usn.ServiceRequestData.BackupTaskId == backupTask.Id);

                            backupTask.CurrentDownloadingCountOnQueue = query.Where(usn => usn.IconState == Sytetor.Backup.Desktop.Interoperability.Domains.Common.IconState.Current).Count();
                            backupTask.CurrentDownloadCompletedCountOnQueue = query.Where(usn => usn.IconState == Sytetor.Backup.Desktop.Interoperability.Domains.Common.IconState.Finished).Count();
                            backupTask.CurrentDownloadInErrorCountOnQueue = query.Where(usn => usn.IconState == Sytetor.Backup.Desktop.Interoperability.Domains.Common.IconState.Error).Count();

                            downloaderItemsOnBagCollection.AddRange(query.Select(usn => usn.Id));
                        }
                    }

                    // Notificaitons For backup operation
                    var backupTasksOnBag = this._databaseBackupTaskRunBag.ToList();
                    // Copies the run bag's current entries into a list, so every lookup below
                    // reads the same set of entries.
                    var backupItems = backupTasksOnBag.Select(b => b.Data).ToList();

                    if (backupItems != null && backupItems.Any())
                    {
                        // Selects summaries whose Id matches some entry's Data Id. ToList fixes
                        // this set before backupItems, which the filter reads, is reassigned
                        // inside the loop.
                        foreach (var backupTask in result.Where(t => backupItems.Select(item => item.Id).Contains(t.Id)).ToList())
                        {
                            // When several entries share the task's Id, the last one in the copied
                            // list is used.
                            var databaseBackupTaskRunBag = backupTasksOnBag.Where(dr => dr.Data.Id == backupTask.Id)?.LastOrDefault();
                            if(databaseBackupTaskRunBag != null)
                            {
                                // From here the counts read this entry's ActivityData instead of
                                // the Data list.
                                backupItems = databaseBackupTaskRunBag.ActivityData;
                            }

                            // Null or empty activity data leaves this task's backup counts
                            // unchanged.
                            if (backupItems != null && backupItems.Any())
                            {
                                // The total counts every activity item, not only the three states
                                // below. Five items with two Current, two Finished and one in
                                // another state give a total of 5 with counts 2, 2 and 0.
                                backupTask.TotalCountOnQueue = backupItems.Count;
                                backupTask.CurrentBackukingCountOnQueue = backupItems.Where(usn => usn.IconState == Sytetor.Backup.Desktop.Interoperability.Domains.Common.IconState.Current).Count();
                                backupTask.CurrentBackupCompletedCountOnQueue = backupItems.Where(usn => usn.IconState == Sytetor.Backup.Desktop.Interoperability.Domains.Common.IconState.Finished).Count();
                                backupTask.CurrentBackupInErrorCountOnQueue = backupItems.Where(usn => usn.IconState == Sytetor.Backup.Desktop.Interoperability.Domains.Common.IconState.Error).Count();
                            };
                        };
                    }
                }

                // Holds every enabled task, whether or not it had queue items.
                return result;
            });
        }
    }
}
