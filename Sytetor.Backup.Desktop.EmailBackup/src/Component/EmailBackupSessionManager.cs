/*
 * Reconciles the email files found locally with the email backup file and schedule records kept by
 * a cloud API, then opens shared VSS sessions for the volumes holding files to back up.
 * StartSessionAsync loads local files through the email backup service and cloud files and
 * schedule items through the API client. It links or creates cloud records, syncs each schedule
 * item's enabled flag, and disables enabled items left unmatched. The three public lists are a
 * cache shared with UpdatePstScheduleItemAsync, so StartSessionAsync must run first.
 * UpdatePstScheduleItemAsync records each file's result and calls EndSessionAsync once no cached
 * item is Manual and no waiting upload task remains.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.EmailBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.VSS;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.EmailBackup.Component
{
    public class EmailBackupSessionManager : ComponentBase<IEmailBackupContext>, IEmailBackupSessionManager
    {
        /// <summary>
        /// These caches are replaced by new lists on each StartSessionAsync and read by
        /// UpdatePstScheduleItemAsync afterwards.
        /// </summary>
        public IList<File> LocalEmailFiles { get; private set; } = new List<File>();
        public IList<EmailBackupFileInfo> CloudEmailFiles { get; private set; } = new List<EmailBackupFileInfo>();
        public IList<EmailBackupScheduleItemInfo> CloudScheduleItems { get; private set; } = new List<EmailBackupScheduleItemInfo>();

        private readonly ILifetimeScope _lifetimeScope;
        private readonly IPstFileApiClient _emailBackupApiClient;
        private readonly IRepository<File, long> _fileRepository;
        private readonly IVSSHelper _vssHelper;

        /// <summary>
        /// Resolved from the lifetime scope on the first StartSessionAsync and reused after that.
        /// </summary>
        private IEmailBackupService _emailBackupService;

        public EmailBackupSessionManager(ILifetimeScope lifetimeScope, IPstFileApiClient emailBackupApiClient, IRepository<File, long> fileRepository, IVSSHelper vssHelper) : base(lifetimeScope)
        {
            _lifetimeScope = lifetimeScope;
            _emailBackupApiClient = emailBackupApiClient;
            _fileRepository = fileRepository;
            _vssHelper = vssHelper;
        }

        public async Task StartSessionAsync(IEnumerable<FileTransferItem> emailFilesToBackup)
        {
            // Drops any VSS sessions still held from an earlier run, including ones
            // EndSessionAsync left open on a delay, before new ones are acquired at the end of
            // this method.
            _vssHelper.SessionManager.ReleaseAllSessionsNow();

            _emailBackupService ??= _lifetimeScope.Resolve<IEmailBackupService>();

            var localEmailFilesResponse = await _emailBackupService.GetAvailableEmailFilesAsync(Context.MessageFactory.CreateServiceRequest(this));
            // A failed response throws here, before the cached lists are cleared, so the previous
            // cache survives a failed start.
            localEmailFilesResponse.ThrowIfFailed("Invalid response!");

            // Clearing empties the old list objects, so a caller still holding them sees them
            // empty rather than stale.
            LocalEmailFiles.Clear();
            CloudEmailFiles.Clear();
            CloudScheduleItems.Clear();

            LocalEmailFiles = localEmailFilesResponse.Data.ToList();
            CloudEmailFiles = (await _emailBackupApiClient.GetPstFilesAsync()).ToList();
            CloudScheduleItems = (await _emailBackupApiClient.GetPstScheduleItemsAsync()).ToList();

            var processedCloudScheduleItems = new List<EmailBackupScheduleItemInfo>();

            foreach (var file in LocalEmailFiles)
            {
                // Null when the file was never linked or its linked record is missing from the
                // cloud list.
                var cloudFile = file.CloudId != null ? CloudEmailFiles.FirstOrDefault(item => item.Id == file.CloudId) : null;

                // Only files already linked or selected for this backup get cloud records. Other
                // files keep a null cloudFile and are skipped by both checks at the end of the
                // loop.
                if (file.CloudId != null || emailFilesToBackup.Any(item => item.File.Id == file.Id))
                {
                    if (cloudFile == null)
                    {
                        // Reuses the first schedule item that no cloud file references, or else
                        // creates a Manual one whose enabled flag mirrors the file's EmailBackup
                        // flag. Example: items 1 and 2 exist and only item 1 is referenced, so
                        // item 2 is reused.
                        var scheduleItem = CloudScheduleItems.FirstOrDefault(cloudScheduleItem => CloudEmailFiles.All(cloudEmailFile => cloudEmailFile.ScheduleItemId != cloudScheduleItem.Id)) ?? await _emailBackupApiClient.CreatePstScheduleItemAsync(new EmailBackupScheduleItemInfo
                        {
                            IsBackupEnabled = file.ManagedType.HasFlag(ManagedFileSystemEntry.ManagedFileSystemEntryType.EmailBackup),
                            StatusId = EmailScheduleItemStatus.Manual,
                        });

                        cloudFile = await _emailBackupApiClient.CreatePstFileAsync(file, scheduleItem.Id);

                        // Avoids a duplicate entry if the API returns a record that is already
                        // cached.
                        if (CloudEmailFiles.All(item => item.Id != cloudFile.Id))
                        {
                            CloudEmailFiles.Add(cloudFile);
                        }

                        if (CloudScheduleItems.All(item => item.Id != scheduleItem.Id))
                        {
                            CloudScheduleItems.Add(scheduleItem);
                        }

                        // Prefers the schedule item the API attached to the new file and falls
                        // back to the one requested.
                        cloudFile.ScheduleItem = CloudScheduleItems.FirstOrDefault(item => item.Id == (cloudFile.ScheduleItemId ?? scheduleItem.Id)) ?? scheduleItem;
                        cloudFile.ScheduleItemId ??= cloudFile.ScheduleItem.Id;

                        file.CloudId = cloudFile.Id;

                        // Persists the new CloudId so the next session finds this cloud record
                        // instead of creating another.
                        await _fileRepository.UpdateAsync(file);
                    }

                    // An existing cloud file with no attached schedule item gets an orphaned or
                    // new one, and the cloud record is updated to point at it.
                    if (cloudFile.ScheduleItem == null)
                    {
                        cloudFile.ScheduleItem = CloudScheduleItems.FirstOrDefault(cloudScheduleItem => CloudEmailFiles.All(cloudEmailFile => cloudEmailFile.ScheduleItemId != cloudScheduleItem.Id)) ?? await _emailBackupApiClient.CreatePstScheduleItemAsync(new EmailBackupScheduleItemInfo
                        {
                            IsBackupEnabled = file.ManagedType.HasFlag(ManagedFileSystemEntry.ManagedFileSystemEntryType.EmailBackup),
                            StatusId = EmailScheduleItemStatus.Manual,
                        });

                        cloudFile.ScheduleItemId = cloudFile.ScheduleItem.Id;

                        await _emailBackupApiClient.UpdatePstFileAsync(file, cloudFile.ScheduleItem.Id);
                    }
                }

                // Makes the schedule item's enabled flag follow the local EmailBackup flag.
                // Enabling sets the status to Manual and disabling sets it to Idle. The object the
                // API returns replaces the attached one.
                if (cloudFile?.ScheduleItem != null && cloudFile.ScheduleItem.IsBackupEnabled != (file.ManagedType.HasFlag(ManagedFileSystemEntry.ManagedFileSystemEntryType.EmailBackup)))
                {
                    cloudFile.ScheduleItem.IsBackupEnabled = file.ManagedType.HasFlag(ManagedFileSystemEntry.ManagedFileSystemEntryType.EmailBackup);
                    cloudFile.ScheduleItem.StatusId = cloudFile.ScheduleItem.IsBackupEnabled ? EmailScheduleItemStatus.Manual : EmailScheduleItemStatus.Idle;
                    cloudFile.ScheduleItem = await _emailBackupApiClient.UpdatePstScheduleItemAsync(cloudFile.ScheduleItem);
                }

                if (cloudFile?.ScheduleItem != null)
                {
                    // Marks the item as matched so the sweep below leaves it alone.
                    processedCloudScheduleItems.Add(cloudFile.ScheduleItem);
                }
            }

            // Each enabled schedule item that no local file matched in this pass is disabled and
            // set to Idle on the API.
            foreach (var cloudScheduleItem in CloudScheduleItems.Where(item => processedCloudScheduleItems.All(processed => processed.Id != item.Id) && item.IsBackupEnabled))
            {
                cloudScheduleItem.IsBackupEnabled = false;
                cloudScheduleItem.StatusId = EmailScheduleItemStatus.Idle;

                await _emailBackupApiClient.UpdatePstScheduleItemAsync(cloudScheduleItem);
            }

            // Yields one distinct volume root per selected file path, ignoring case. For example,
            // "C:\Mail\a.pst" and "c:\b.pst" give a single entry.
            var emailFilesToBackupDrives = emailFilesToBackup
                .Where(item => item.File?.Path != null)
                .Select(item => System.IO.Path.GetPathRoot(item.File.Path))
                .Where(vol => !string.IsNullOrWhiteSpace(vol))
                .Distinct(StringComparer.OrdinalIgnoreCase);

            foreach (var volume in emailFilesToBackupDrives)
            {
                try
                {
                    _vssHelper.SessionManager.AcquireSession(volume);
                }
                catch (Exception ex)
                {
                    // A failed acquisition is logged, not thrown, so the session still starts for
                    // the other volumes.
                    Logger.LogWarning(ex, "Failed to create shared VSS session for volume {Volume}. Individual files will fallback to standalone VSS.", volume);
                }
            }
        }

        public async Task EndSessionAsync()
        {
            // Sessions are scheduled for release after 30 minutes rather than dropped now. A later
            // StartSessionAsync or ReleaseVssSessions releases them at once.
            await _emailBackupApiClient.CompleteScheduleAsync();
            _vssHelper.SessionManager.ScheduleReleaseAllSessions(TimeSpan.FromMinutes(30));
        }

        public void ReleaseVssSessions()
        {
            _vssHelper.SessionManager.ReleaseAllSessionsNow();
        }

        /// <summary>
        /// Records one file's backup outcome on its schedule item. It returns without changes when
        /// the file is unlinked or its cloud record is not in the cache.
        /// </summary>
        public async Task UpdatePstScheduleItemAsync(File file, bool isSucceded, Exception exception)
        {
            var cloudFile = file.CloudId != null ? CloudEmailFiles.FirstOrDefault(item => item.Id == file.CloudId) : null;

            if (cloudFile == null)
            {
                return;
            }

            // Looks for the schedule item on the cloud file, then in the cache, and then asks the
            // API by id.
            cloudFile.ScheduleItem ??= CloudScheduleItems.FirstOrDefault(item => item.Id == cloudFile.ScheduleItemId) ?? (cloudFile.ScheduleItemId != null ? await _emailBackupApiClient.GetPstScheduleItemAsync(cloudFile.ScheduleItemId.Value) : null);

            // Caches an item fetched from the API so the Manual check below takes it into account.
            if (cloudFile.ScheduleItem != null && CloudScheduleItems.FirstOrDefault(item => item.Id == cloudFile.ScheduleItemId) == null)
            {
                CloudScheduleItems.Add(cloudFile.ScheduleItem);
            }

            // Completed requires both a true success flag and no exception, and any other
            // combination gives Error. The stored message is the base exception's and is null on
            // success.
            cloudFile.ScheduleItem.StatusId = isSucceded && exception == null ? EmailScheduleItemStatus.Completed : EmailScheduleItemStatus.Error;
            cloudFile.ScheduleItem.LastErrorMessage = exception?.GetBaseException().Message;
            cloudFile.ScheduleItem.LastExecutionTime = DateTime.UtcNow;
            cloudFile.ScheduleItem = await _emailBackupApiClient.UpdatePstScheduleItemAsync(cloudFile.ScheduleItem);

            // Update cached model to match API state
            var localModel = CloudScheduleItems.FirstOrDefault(item => item.Id == cloudFile.ScheduleItemId);
            // The cached entry can be a different object from the one the API returned, and the
            // Manual check below reads the cache.
            localModel.StatusId = cloudFile.ScheduleItem.StatusId;
            localModel.Status = cloudFile.ScheduleItem.Status;
            localModel.LastErrorMessage = cloudFile.ScheduleItem.LastErrorMessage;
            localModel.LastExecutionTime = cloudFile.ScheduleItem.LastExecutionTime;

            // Check if any schedule item is still in Manual status before ending the session
            if (CloudScheduleItems.All(item => item.StatusId != EmailScheduleItemStatus.Manual))
            {
                // Check if there are any recoverable upload tasks (Deferred status) for email backup files
                // If there are, we should NOT end the session yet because VSS is needed for upload recovery
                bool hasRecoverableTasks = false;
                try
                {
                    // Only files flagged for EmailBackup are considered.
                    var emailFileIds = LocalEmailFiles
                        .Where(f => f.ManagedType.HasFlag(ManagedFileSystemEntry.ManagedFileSystemEntryType.EmailBackup))
                        .Select(f => f.Id)
                        .ToList();

                    if (emailFileIds.Any())
                    {
                        // The repository is resolved per call. Tasks with Waiting status count as
                        // recoverable.
                        var tasks = await _lifetimeScope.Resolve<IDataEntityRepository<UploadTask, long>>()
                            .QueryAsync(
                                task => emailFileIds.Contains(task.FileId) && task.Status == FileTransferStatus.Waiting);

                        hasRecoverableTasks = tasks.Any();
                    }
                }
                catch (Exception ex)
                {
                    // A failed query leaves hasRecoverableTasks false, so the session still ends.
                    Logger.LogWarning(ex, "Failed to check for recoverable EmailBackup upload tasks. Proceeding with EndSessionAsync.");
                }

                if (!hasRecoverableTasks)
                {
                    // Each file's report reaches this check, so the report that moves the last
                    // Manual item to Completed or Error ends the session. For example, with three
                    // Manual items, only the third report calls EndSessionAsync.
                    await EndSessionAsync();
                }
                else
                {
                    // The session stays open. A later report that finds no waiting tasks, or a
                    // call to ReleaseVssSessions, closes it.
                    Logger.LogInformation("Deferring EndSessionAsync: there are EmailBackup upload tasks pending recovery. VSS sessions will remain active.");
                }
            }
        }
    }
}
