/*
 * Decides whether a changed file needs a new cloud version. If it does, the file is marked
 * unsynched, saved, and a get-version-ready event is built for it and optionally published.
 * CreateGetVersionReadyEventAsync runs a fixed chain of guards, and any guard that fails logs and
 * returns null, some after saving the file. A frequency step records qualifying changes in
 * FileHistory and counts them within a window. When the count passes a configured limit, the file
 * is escalated to Generic version limiting. Generic files are then skipped until the versioning
 * period since their last sync has passed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;

namespace Sytetor.Backup.Desktop.FolderBackup.Components
{
    public partial class FileManager : ComponentBase<IFolderBackupContext>, IFileManager,
        IExceptionProcessor<File>
    {
        /// <summary>
        /// Returns null whenever the file is skipped, so callers must treat null as no version.
        /// With publishEvent false the event is only returned, and the caller decides whether to
        /// publish it.
        /// </summary>
        public async Task<GetVersionReadyEvent> CreateGetVersionReadyEventAsync(File file, bool createVersion, CancellationToken ct, bool publishEvent = true)
        {
            if (ct.IsCancellationRequested || file == null) return null;

            // The instant-backup extension filter applies only outside Default mode and only to
            // changes not found by discovery, so discovery-detected files bypass it.
            if (file.ChangeDetectedBy != FilesystemChangeDetectionSource.Discovery &&
                Context.Runtime.MonitoredFilesBackupSettings.BackupMode != MonitoredFilesBackupMode.Default &&
                !Context.Runtime.MonitoredFilesBackupSettings.InstantBackupExtensionsFilter.IsValid(file.Extension))
            {
                Logger.LogDebug("Skipping file with extension for which instant backup is not supported: {file}. Backup mode: {backupMode}", file, Context.Runtime.MonitoredFilesBackupSettings.BackupMode);
                return null;
            }

            if (Context.Runtime.Application.IsStopped())
            {
                Logger.LogDebug("Skipping file pre-upload checks. The app is stopped. File: {file}", file);
                return null;
            }

            if (ct.IsCancellationRequested ||
                (file.ManagedType != ManagedFileSystemEntry.ManagedFileSystemEntryType.Backup &&
                 file.ManagedType != ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredChild)) return null;

            // EnsureFileAsync may return a different instance, which replaces file for all later
            // steps; a null result ends processing.
            if (!file.IsEnsured && (file = await EnsureFileAsync(file)) == null) return null;

            #region Check the parent of new file

            // The parent is loaded from the repository only when not already attached, and ??=
            // stores it on the file so the next check can reuse it.
            if (!file.ParentId.HasValue || (file.Parent ??= await _folderRepository.GetAsync(file.ParentId.Value)) == null)
            {
                Logger.LogDebug("Skipping orphan file: {file}, Parent: {fileParent}", file, file.Parent);
                return null;
            }

            if (file.Parent.CloudId == null)
            {
                Logger.LogDebug("Skipping file with parent that does not exist in the cloud. File: {file}, Parent: {fileParent}", file, file.Parent);
                return null;
            }

            var last = file.CloudVersions?.MaxBy(item => item.VersionNumber);

            #endregion

            // A file counts as up to date when it has no physical changes and is either not
            // deleted, or deleted with a non-empty stored hash equal to CurrentHash (computed if
            // absent). A deleted file with an empty Hash therefore goes on. The file is still
            // saved before returning.
            if (!file.HasPhysicalChanges &&
                (file.DeletedAt is null ||
                 (!string.IsNullOrEmpty(file.Hash) &&
                  file.Hash == (file.CurrentHash ?? file.CalculateHash()))))
            {
                Logger.LogDebug("Skipping already up-to-date file: {file}. Case: The file content has no changes.", file);
                await _fileRepository.UpdateAsync(file);
                return null;
            }

            if (file.MonitoringStatus is not ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored)
            {
                Logger.LogDebug("Skipping not monitored file: {file}, Case: {fileMonitoringStatus}", file,
                    file.MonitoringStatus);
                await _fileRepository.UpdateAsync(file);
                return null;
            }

            // Only strictly larger files are skipped; a file exactly at MonitorableFileMaxSize
            // passes.
            if (file.Length > Context.Runtime.MonitorableFileMaxSize)
            {
                Logger.LogDebug("Skipping oversized file: {file}, Size: {fileLength} bytes.", file, file.Length);
                return null;
            }

            // Skips files whose synchronization is already in progress; the string is passed to
            // IsSyncing as a caller label.
            if (file.IsSyncing(out var syncStatus, "CreateUploadVersionAsync"))
            {
                Logger.LogDebug("Skipping already syncing file: {file}, Sync status: {syncStatus}", file, syncStatus);
                return null;
            }

            // Any ChangeDetectedBy outside the five known sources, including null, is reset to
            // Discovery, so the next check counts it as a discovery change.
            if (!(file.ChangeDetectedBy is FilesystemChangeDetectionSource.Discovery
                  or FilesystemChangeDetectionSource.FilesystemCreateEvent
                  or FilesystemChangeDetectionSource.FilesystemMoveEvent
                  or FilesystemChangeDetectionSource.FilesystemDeleteEvent
                  or FilesystemChangeDetectionSource.FilesystemModifyEvent))
            {
                Logger.LogDebug(
                    "Fixing file anomaly.. ChangeDetectedBy property with unexpected value ({status}) is set to 'Discovery'. File: {file}",
                    file.ChangeDetectedBy is null ? "NULL" : file.ChangeDetectedBy, file);
                file.ChangeDetectedBy = FilesystemChangeDetectionSource.Discovery;
            }

            // Modify events are not counted. Only discovery, create, move and delete changes are
            // counted, and only for paths with limited versioning on files not already at Generic
            // level.
            if ((file.ChangeDetectedBy is FilesystemChangeDetectionSource.Discovery
                 or FilesystemChangeDetectionSource.FilesystemCreateEvent
                 or FilesystemChangeDetectionSource.FilesystemMoveEvent
                 or FilesystemChangeDetectionSource.FilesystemDeleteEvent) &&
                file.Path.GetVersionLimitingType() != FileVersionLimitingType.Unlimited &&
                file.VersionLimitingLevel != VersionLimitingLevel.Generic)
            {
                try
                {
                    await _fileHistoryRepository.CreateAsync(new FileHistory
                    {
                        FileId = file.Id,
                        ChangeDate = DateTime.Now,
                        ChangeType = FileSystemChangeTypes.Changed
                    });

                    // Removes history rows of every file older than GenericMonitoringPeriod, so
                    // the count below covers only that window.
                    await _fileHistoryRepository.ExecuteSqlCommandAsync(
                        $"delete from FileHistory where ChangeDate < '{DateTime.Now - _fileEventBlockingConfiguration.GenericMonitoringPeriod:u}';",
                        ct);

                    var numberOfChanges = await _fileHistoryRepository.CountAsync(history => history.FileId == file.Id);
                    // With GenericVersionLimit 10, the eleventh recorded change inside the window
                    // escalates the file to Generic.
                    if (numberOfChanges > _fileEventBlockingConfiguration.GenericVersionLimit)
                    {
                        file.VersionLimitingLevel = VersionLimitingLevel.Generic;
                        await _fileRepository.UpdateAsync(file);
                        Logger.LogDebug(
                            "Frequently changing file is detected and marked: {file}. Changes in last 24 hour: {numberOfChanges}",
                            file, numberOfChanges);
                    }
                }
                catch (Exception fileWarehouseEx)
                {
                    // A failure anywhere in the statistics step is only logged, and version
                    // creation continues.
                    Logger.LogError(fileWarehouseEx, "File change statistics check failed!");
                }
            }

            // A file never synced has a null SynchedAt, which becomes DateTime.MinValue and so is
            // never inside the period; it is not skipped.
            if (file.VersionLimitingLevel == VersionLimitingLevel.Generic &&
                (file.SynchedAt ?? default) > (DateTime.Now - _fileEventBlockingConfiguration.GenericVersioningPeriod))
            {
                Logger.LogDebug("Skipping file that is marked as changing too frequently: {file}", file);
                return null;
            }

            // The status is set and saved before the event is created, so the stored record
            // already shows the pending sync.
            file = ApplyUpdate(file);

            await _fileRepository.UpdateAsync(file);

            // The event comes from the factory in _vmService's context, not from this component's
            // own context.
            var getVersionReadyEvent = _vmService.Context.EventFactory.CreateGetVersionReadyEvent(file, createVersion, ct);

            if (publishEvent)
            {
                await Context.Publisher.PublishAsync(getVersionReadyEvent, getVersionReadyEvent.Topic);
            }

            return getVersionReadyEvent;
        }

        /// <summary>
        /// Takes a changed file into the index: it waits for its next synchronization.
        /// </summary>
        private static File ApplyUpdate(File file)
        {
            // Mutates and returns the same instance; the caller is responsible for saving it.
            file.SynchronizationStatus = ManagedFileSystemEntry.ManagedFileSystemEntrySynchronizationStatus.UnSynched;
            return file;
        }
    }
}
