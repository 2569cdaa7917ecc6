/*
 * Restores backed-up folders from cloud file versions, and reinstalls folders into the local
 * database. A restore request becomes a saved RestoreTask that passes through two single-threaded
 * dataflow blocks. PrepareTaskAsync picks one version per file. RestoreFolderAsync then downloads
 * those versions through a parallel transfer block and waits for results on a download event
 * topic, matching them by file id through the shared _dataMap. StarAsync must run before
 * InitRestoreAsync, since it builds the blocks and resends unfinished tasks, and a shared pause
 * event gates each per-file step. Reinstalling runs three saved stages (subfolders, parent links,
 * files), so an interrupted task resumes at its stage and page.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using TopicKeyStore = Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;

namespace Sytetor.Backup.Desktop.FolderBackup.Components
{
    /// <summary>
    /// A file being replaced is first moved aside to a sibling path with a ".tmpfile" suffix. A
    /// successful download deletes that copy, and a final failure moves it back.
    /// </summary>
    public class RestoreManager : ComponentBase<IFolderBackupContext>, IRestoreManager
    {
        /// <summary>
        /// The factory repositories serve the bulk queries through ScopeAsync, while the injected
        /// instances handle creates and updates.
        /// </summary>
        private readonly Func<Interoperability.Base.Repository.IDataEntityRepository<File, long>>
            _fileRepositoryFactory;

        private readonly Interoperability.Base.Repository.IDataEntityRepository<File, long> _fileRepo;

        private readonly Func<Interoperability.Base.Repository.IDataEntityRepository<Folder, long>>
            _folderRepositoryFactory;

        private readonly Interoperability.Base.Repository.IDataEntityRepository<Folder, long> _folderRepo;

        private readonly Func<Interoperability.Base.Repository.IDataEntityRepository<RestoreTask, long>>
            _restoreTaskRepositoryFactory;

        private readonly Interoperability.Base.Repository.IDataEntityRepository<RestoreTask, long> _restoreRepo;

        private readonly Interoperability.Base.Repository.IDataEntityRepository<RestoreData, long> _dataRepo;

        private readonly Interoperability.Base.Repository.IDataEntityRepository<ReinstallTask, long> _reinstallRepo;

        private readonly IFileManager _fileManager;

        private readonly IFileApiClient _fileApiClient;

        private readonly IFolderApiClient _folderApiClient;

        private readonly IConsumer<DownloadEvent> _dlConsumer;

        /// <summary>
        /// _prepareBlock feeds _restoreBlock, and every StarAsync call builds both again.
        /// </summary>
        private TransformBlock<RestoreTask, RestoreTask> _prepareBlock;

        private ActionBlock<RestoreTask> _restoreBlock;

        /// <summary>
        /// Replaced for each restored task. Because _restoreBlock runs one task at a time, this
        /// field and _dataMap refer to the task currently being restored.
        /// </summary>
        private ActionBlock<RestoreData> _transferBlock;

        /// <summary>
        /// Starts unset, so per-file work blocks until StarAsync or ResumeAsync sets it; PauseAsync
        /// and StopAsync reset it.
        /// </summary>
        private readonly ManualResetEventSlim _pause = new(false);

        /// <summary>
        /// Restore entries waiting for a download result, keyed by file id; download events whose
        /// file id is not present are ignored.
        /// </summary>
        private readonly ConcurrentDictionary<long, RestoreData> _dataMap = new();

        /// <summary>
        /// Restore and reinstall both subscribe the same consumer to this topic and stop it when
        /// their run ends.
        /// </summary>
        private readonly string _downloadTopic = TopicKeyStore.VersionManagementTopic.DownloadResult.ToString();

        /// <summary>
        /// _started gates InitRestoreAsync; _isInitialized makes task recovery happen once per
        /// instance, even if StarAsync runs again.
        /// </summary>
        private bool _started;
        private bool _isInitialized;

        public RestoreManager(ILifetimeScope lifetimeScope,
            Func<Interoperability.Base.Repository.IDataEntityRepository<File, long>> fileRepositoryFactory,
            Interoperability.Base.Repository.IDataEntityRepository<File, long> fileRepo,
            Func<Interoperability.Base.Repository.IDataEntityRepository<Folder, long>> folderRepositoryFactory,
            Interoperability.Base.Repository.IDataEntityRepository<Folder, long> folderRepo,
            Func<Interoperability.Base.Repository.IDataEntityRepository<RestoreTask, long>>
                restoreTaskRepositoryFactory,
            Interoperability.Base.Repository.IDataEntityRepository<RestoreTask, long> restoreRepo,
            Interoperability.Base.Repository.IDataEntityRepository<RestoreData, long> dataRepo,
            Interoperability.Base.Repository.IDataEntityRepository<ReinstallTask, long> reinstallRepo,
            IFileManager fileManager, IFileApiClient fileApiClient, IFolderApiClient folderApiClient,
            IConsumer<DownloadEvent> dlConsumer) : base(lifetimeScope)
        {
            // Only stores dependencies; the blocks are built later in StarAsync.
            _fileRepositoryFactory = fileRepositoryFactory;
            _fileRepo = fileRepo;
            _folderRepositoryFactory = folderRepositoryFactory;
            _folderRepo = folderRepo;
            _restoreTaskRepositoryFactory = restoreTaskRepositoryFactory;
            _restoreRepo = restoreRepo;
            _dataRepo = dataRepo;
            _fileManager = fileManager;
            _fileApiClient = fileApiClient;
            _folderApiClient = folderApiClient;
            _dlConsumer = dlConsumer;
            _reinstallRepo = reinstallRepo;
        }

        public async Task<bool> InitRestoreAsync(Folder folder, string dest, DateTime date, bool overwrite,
            bool ignoreNewFiles,
            CancellationToken ct = default)
        {
            // Before StarAsync, or after StopAsync, the request is refused rather than queued.
            if (!_started)
            {
                return false;
            }

            // The task is not saved here; PrepareTaskAsync creates it in the repository.
            var task = new RestoreTask
            {
                Date = date,
                Destination = dest,
                IgnoreNewFiles = ignoreNewFiles,
                IsCompleted = false,
                Overwrite = overwrite,
                RootPath = folder.Path
            };

            // While the prepare block already holds 100 tasks, SendAsync waits, so the caller may
            // wait here until room frees up.
            await _prepareBlock.SendAsync(task, ct);
            return true;
        }

        public Task<bool> PauseAsync()
        {
            // Takes effect at the next Wait on the event, that is, before the next file's version
            // lookup or transfer. Downloads already started continue, and their results are still
            // handled.
            _pause.Reset();
            return Task.FromResult(true);
        }

        public Task<bool> ResumeAsync()
        {
            _pause.Set();
            return Task.FromResult(true);
        }

        /// <summary>
        /// Runs as the prepare block's transform, one task at a time. On any failure the error is
        /// logged and the task is still passed on to the restore block.
        /// </summary>
        public async Task<RestoreTask> PrepareTaskAsync(RestoreTask task)
        {
            try
            {
                // Saving first gives the task an Id, which each RestoreData refers to.
                task = await _restoreRepo.CreateAsync(task);
                // The trailing separator keeps the match inside the folder: with root C:\Docs,
                // C:\Docs\a.txt matches but C:\Docs2\a.txt does not. Files with no CloudId are
                // left out.
                var files = (await _fileRepositoryFactory.ScopeAsync(async repository =>
                    (await repository.QueryLazyAsync(f =>
                        f.Path.StartsWith(
                            Path.Join(task.RootPath, Path.DirectorySeparatorChar.ToString()))
                        && f.CloudId != null)).ToList()));

                var datas = files.Select(f => new RestoreData {File = f, RestoreTaskId = task.Id, Processed = false, Succeded = false})
                    .ToList();

                foreach (var data in datas)
                {
                    // Blocks here while paused, between one file and the next.
                    _pause.Wait();
                    // Versions are sorted oldest first, so LastOrDefault and FirstOrDefault below
                    // give the newest qualifying version and the oldest version.
                    var versions = (await _fileApiClient.GetFileVersionsAsync(data.File, data.File.CloudId ?? -1))
                        .OrderBy(v => v.VersionDate);
                    // A file with no versions in the cloud is marked -1 and dropped below.
                    if (!versions.Any())
                    {
                        data.VersionNumber = -1;
                        continue;
                    }
                    // Picks the newest version dated at or before task.Date. Example: versions 1,
                    // 2 and 3 dated on days 1, 5 and 10 with a restore date of day 7 give version
                    // 2. For a restore date of day 0 none qualifies, so the file is dropped (-1)
                    // when IgnoreNewFiles is set, and otherwise gets its oldest version, 1.
                    data.VersionNumber = versions
                        .Where(v => v.VersionDate <= task.Date).OrderBy(v => v.VersionDate).LastOrDefault()?.VersionNumber ?? (task.IgnoreNewFiles ? -1 : versions.FirstOrDefault().VersionNumber);
                }

                // Only files with a chosen version are kept, and each one's parent navigation is
                // cleared before the task is saved with its data.
                task.Data = datas.Where(v => v.VersionNumber != -1).ToList();
                task.Data.ForEach(restoreData => restoreData.File.Parent = null);
                task = await _restoreRepo.UpdateAsync(task);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "An error occurred while preparing folder: {RestoreTaskRootPath}", task.RootPath);
            }

            return task;
        }

        public async Task RestoreFolderAsync(RestoreTask task)
        {
            // Reloads the task, so recovered and freshly prepared tasks both use the stored Data,
            // including Processed and RetryCount from a previous run.
            task = await _restoreRepo.GetAsync(task.Id);
            // A task with nothing to restore is completed at once, without starting the consumer.
            if (!task.Data.Any())
            {
                task.IsCompleted = true;
                await _restoreRepo.UpdateAsync(task);
                return;
            }

            // Without a destination, files go back to their original place. Otherwise they go into
            // a folder named after the root: root C:\Work\Docs with destination D:\Out gives
            // D:\Out\Docs.
            var dest = string.IsNullOrEmpty(task.Destination)
                ? task.RootPath
                : Path.Join(task.Destination, Path.GetFileName(task.RootPath));
            if (!Directory.Exists(dest))
            {
                Directory.CreateDirectory(dest);
            }

            // Up to 20 entries run at once and up to 1000 wait. Entries already Processed in an
            // earlier run are skipped, so a recovered task redoes only the rest.
            _transferBlock = new ActionBlock<RestoreData>(async data =>
            {
                if (data.Processed)
                {
                    return;
                }

                _pause.Wait();

                // Registered before the download starts, so its result event can be matched back
                // to this entry.
                _dataMap[data.File.Id] = data;
                await ProcessDataAsync(dest, task, data, task.Overwrite);

                return;
            }, new ExecutionDataflowBlockOptions {BoundedCapacity = 1000, MaxDegreeOfParallelism = 20});

            foreach (var restoreData in task.Data)
            {
                await _transferBlock.SendAsync(restoreData);
            }

            // Completing only stops new input; download results keep arriving later through the
            // consumer.
            _transferBlock.Complete();
            // Continuations run asynchronously, so TrySetResult inside the consumer callback does
            // not run the rest of this method, including stopping the consumer, on the callback's
            // own thread.
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Results for a file id that is not in _dataMap are ignored.
            await _dlConsumer.StartAsync(_downloadTopic, 1, async de =>
            {
                if (_dataMap.TryGetValue(de.File.Id, out var data))
                {
                    var tempPath = de.Destination + ".tmpfile";
                    // RetryCount is compared before it is incremented, so values 0 through 3 lead
                    // to a new download: at most four retries, and the fifth failure is final. The
                    // raised count is saved, so it carries over a restart.
                    if (!de.IsSucceded && data.RetryCount++ < 4)
                    {
                        await _dataRepo.UpdateAsync(data);
                        await ProcessDataAsync(dest, task, data, task.Overwrite);
                    }
                    else
                    {
                        // On success the moved-aside original is dropped. On final failure the
                        // partial download is deleted, and the original, if one was moved aside,
                        // is put back.
                        if (de.IsSucceded)
                        {
                            DeleteIfExist(tempPath);
                            data.Succeded = true;
                        }
                        else
                        {
                            DeleteIfExist(de.Destination);
                            MoveIfExist(tempPath, de.Destination);
                        }

                        // The entry leaves the map and is saved as processed, whether it succeeded
                        // or not.
                        data.Processed = true;

                        _dataMap.TryRemove(de.File.Id, out _);
                        await _dataRepo.UpdateAsync(data);
                    }

                    // Checked after every final result; whichever of this callback and the check
                    // after Completion first sees all entries processed releases the wait.
                    if (task.Data.All(d => d.Processed))
                    {
                        done.TrySetResult(true);
                    }
                }
            });

            await _transferBlock.Completion;
            // Covers tasks where every entry was settled without a download event, for example
            // when all files already exist and Overwrite is off, so no callback would complete the
            // wait.
            if (task.Data.All(d => d.Processed))
            {
                done.TrySetResult(true);
            }

            // The task is saved as completed only once every entry is processed, failed ones
            // included.
            await done.Task;
            task.IsCompleted = true;
            task.Data.ForEach(restoreData => restoreData.File.Parent = null);
            await _restoreRepo.UpdateAsync(task);
            await _dlConsumer.StopAsync();
            Logger.LogInformation("Restore to '{dest}' is completed.", dest);
        }

        /// <summary>
        /// Either starts a download whose outcome comes back as a download event, or settles the
        /// entry at once when the existing file is kept. Exceptions are logged and give false.
        /// </summary>
        private async Task<bool> ProcessDataAsync(string dest, RestoreTask task, RestoreData data, bool overwrite,
            CancellationToken ct = default)
        {
            try
            {
                // Maps the stored path under the root onto dest: root C:\Work\Docs, file
                // C:\Work\Docs\a\b.txt and dest D:\Out\Docs give D:\Out\Docs\a\b.txt. With an
                // empty root, the stored path is used as is.
                var path = string.IsNullOrEmpty(task.RootPath)
                    ? data.File.Path
                    : Path.Join(dest, data.File.Path[task.RootPath.Length..]);

                // With Overwrite on, the current file is moved aside to path.tmpfile, replacing
                // any leftover copy. This frees the target for the download and keeps the original
                // to put back if the download fails.
                if (overwrite && System.IO.File.Exists(path))
                {
                    if (System.IO.File.Exists(path + ".tmpfile"))
                    {
                        System.IO.File.Delete(path + ".tmpfile");
                    }

                    System.IO.File.Move(path, path + ".tmpfile");
                }

                if (!System.IO.File.Exists(path))
                {
                    await _fileManager.DownloadVersionAsync(data.File, (int) data.VersionNumber, path, ct);
                }
                else
                {
                    // Reached only when Overwrite is off and the file exists: the local file is
                    // kept and counted as a success, with no download event to wait for.
                    data.Succeded = true;
                    data.Processed = true;
                    _dataMap.TryRemove(data.File.Id, out _);
                    await _dataRepo.UpdateAsync(data);
                    // Complete has no effect on a block that is already completed.
                    if (task.Data.All(d => d.Processed))
                    {
                        task.IsCompleted = true;
                        _transferBlock?.Complete();
                    }
                }


                return true;
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Cannot restore file: {BackupFileName}", data.File.Name);
                return false;
            }
        }

        /// <summary>
        /// Builds a new pipeline in which prepare feeds restore, each block handling one task at a
        /// time, with completion passed along. The blocks must exist before Initialize, because
        /// recovery sends unfinished tasks straight to _restoreBlock and skips preparation. The
        /// pause event is set last.
        /// </summary>
        public async Task<bool> StarAsync()
        {
            _started = true;
            _prepareBlock = new TransformBlock<RestoreTask, RestoreTask>(PrepareTaskAsync,
                new ExecutionDataflowBlockOptions {BoundedCapacity = 100, MaxDegreeOfParallelism = 1});
            _restoreBlock = new ActionBlock<RestoreTask>(RestoreFolderAsync,
                new ExecutionDataflowBlockOptions {BoundedCapacity = 100, MaxDegreeOfParallelism = 1});
            _prepareBlock.LinkTo(_restoreBlock, new DataflowLinkOptions {PropagateCompletion = true});
            await Initialize();
            _pause.Set();
            return true;
        }

        /// <summary>
        /// Completing the prepare block lets both blocks finish their queued tasks and then end.
        /// With the pause reset, any per-file step that reaches Wait blocks until the event is set
        /// again.
        /// </summary>
        public Task<bool> StopAsync()
        {
            _started = false;
            _pause.Reset();
            _prepareBlock.Complete();
            return Task.FromResult(true);
        }


        /// <summary>
        /// Errors are logged rather than thrown, so a failed move does not stop the handling of the
        /// remaining results.
        /// </summary>
        private void MoveIfExist(string src, string dst)
        {
            try
            {
                if (System.IO.File.Exists(src))
                {
                    System.IO.File.Move(src, dst);
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Cannot move file: {BackupFilePath}", src);
            }
        }

        private void DeleteIfExist(string path)
        {
            try
            {
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Cannot delete file: {BackupFilePath}", path);
            }
        }

        /// <summary>
        /// Recovery runs once per instance: a second StarAsync builds new blocks but does not
        /// resend tasks.
        /// </summary>
        private async Task Initialize()
        {
            if (!_isInitialized)
            {
                await RecoverTasks();
                _isInitialized = true;
            }
        }

        /// <summary>
        /// Every task not marked completed goes straight to the restore block, which reloads it and
        /// skips entries already processed.
        /// </summary>
        private async Task RecoverTasks()
        {
            var tasks = await _restoreTaskRepositoryFactory
                .ScopeAsync(async repository =>
                    (await repository.QueryLazyAsync(x => !x.IsCompleted)).ToList());
            foreach (var restoreTask in tasks)
            {
                await _restoreBlock.SendAsync(restoreTask);
            }
        }

        /// <summary>
        /// Completed tasks are included.
        /// </summary>
        public async Task<IEnumerable<RestoreTask>> GetTasksAsync()
        {
            return await _restoreRepo.GetAllAsync();
        }

        /// <summary>
        /// Runs the three stages in order. Each stage returns at once unless task.Stage is its own,
        /// and raises Stage by one when done, so the chain relies on the ReinstallStage values
        /// following this order. A task saved midway resumes at its stage. Any exception is logged
        /// and gives false, with Stage and the page counters left as last saved.
        /// </summary>
        public async Task<bool> ReinstallFolderAsync(ReinstallTask task)
        {
            try
            {
                await RestoreSubFoldersAsync(task);
                await AssignFoldersParentAsync(task);
                await RestoreFilesAsync(task);

                return true;
            }
            catch (Exception e)
            {
                Logger.LogError(e, "An error occured during restoring folder: {BackupFolderName}", task.Folder.Name);
                return false;
            }
        }

        /// <summary>
        /// Downloads pending entries first, which picks up files inserted by an earlier interrupted
        /// run. It then fetches and downloads one page at a time until a page comes back empty.
        /// </summary>
        private async Task RestoreFilesAsync(ReinstallTask task)
        {
            Logger.LogInformation("Restoring files of {taskFolderName}", task.Folder.Name);
            if (task.Stage != ReinstallStage.GetFiles)
            {
                return;
            }

            await DownloadFilesAsync(task);
            while (await GetFilesAsync(task))
            {
                await DownloadFilesAsync(task);
            }


            task.Stage++;
            await _reinstallRepo.UpdateAsync(task);
        }

        private async Task DownloadFilesAsync(ReinstallTask task)
        {
            // Pending files are the Virtual entries of this monitored folder; downloaded ones
            // become File, so they drop out of later passes.
            var files = (await _fileRepositoryFactory.ScopeAsync(async repository =>
                (await repository.QueryLazyAsync(f =>
                    f.Type == Interoperability.Domains.FileSystem.Model.FileSystemEntry.FileSystemEntryType.Virtual
                    && f.MonitoredFolderId == task.Folder.Id))
                .ToList()));
            foreach (var file in files)
            {
                // Links the file to the stored folder at its directory path, or to null when none
                // matches.
                var path = Path.GetDirectoryName(file.Path);
                var folder = await _folderRepo.FirstOrDefaultAsync(f => f.Path == path);
                file.Parent = folder;
                // A VersionNumber of 0 gets the newest version whose StatusId equals 2. When no
                // such version exists, CloudId is cleared, so the file is removed below.
                if (file.VersionNumber == 0)
                {
                    var versions = (await _fileApiClient.GetFileVersionsAsync(file, file.CloudId ?? -1));
                    var lastVersion = versions.Where(v => v.StatusId == 2).OrderByDescending(v => v.VersionDate)
                        .FirstOrDefault();
                    if (lastVersion == null)
                    {
                        file.CloudId = null;
                    }
                    else
                    {
                        file.SynchedAt = lastVersion.VersionDate;
                        file.VersionNumber = (int) lastVersion.VersionNumber;
                    }
                }

                await _fileRepo.UpdateAsync(file);
            }


            // Removes the files left without a cloud version. The ids are numbers, so the command
            // reads DELETE FROM File WHERE Id IN (3,7).
            if (files.Where(f => !f.CloudId.HasValue).Select(f => f.Id).Count() > 0)
            {
                var ids = string.Join(",", files.Where(f => !f.CloudId.HasValue).Select(f => f.Id));
                var sql = $"DELETE FROM File WHERE Id IN ({ids})";
                await _fileRepo.ExecuteSqlCommandAsync(sql);
            }


            // Ids still waiting for a download result; the run ends when this set empties.
            var checkList =
                new ConcurrentDictionary<long, bool>(files.Where(f => f.CloudId.HasValue)
                    .Select(f => new KeyValuePair<long, bool>(f.Id, true)));

            if (checkList.Count == 0)
            {
                return;
            }

            // The empty action block serves only as a completion signal: Complete is called when
            // checkList empties, and Completion is awaited below.
            var waitBlock = new ActionBlock<object>(_ => { });
            var retries = new ConcurrentDictionary<long, int>();
            // Unlike the restore callback, a success is handled even for ids not in checkList. The
            // file's size and write time are then read from the downloaded file on disk.
            await _dlConsumer.StartAsync(_downloadTopic, 1,
                async de =>
                {
                    var file = de.File;
                    var tempPath = file.Path + ".tmpfile";
                    if (de.IsSucceded)
                    {
                        DeleteIfExist(tempPath);
                        file.Type = Interoperability.Domains.FileSystem.Model.FileSystemEntry.FileSystemEntryType.File;
                        file.SynchedAt = DateTime.Now;

                        var fi = new FileInfo(file.Path);
                        file.ModifiedAt = fi.LastWriteTime;
                        file.Length = fi.Length;
                        await _fileRepo.UpdateAsync(file);
                        checkList.TryRemove(file.Id, out _);
                        if (checkList.Count == 0)
                        {
                            waitBlock.Complete();
                        }
                    }
                    else if (checkList.ContainsKey(file.Id))
                    {
                        // AddOrUpdate returns 1 on the first failure, so up to four new downloads
                        // are tried while the file is still missing. After that, or if a file
                        // already exists at the path, the moved-aside original is put back when
                        // the path is empty, and the entry leaves checkList.
                        if (!System.IO.File.Exists(file.Path) && retries.AddOrUpdate(file.Id, 1, (_, count) => count + 1) <= 4)
                        {
                            await _fileManager.DownloadVersionAsync(file, file.VersionNumber, file.Path);
                        }
                        else
                        {
                            if (!System.IO.File.Exists(file.Path))
                            {
                                MoveIfExist(tempPath, file.Path);
                            }

                            DeleteIfExist(tempPath);
                            checkList.TryRemove(file.Id, out _);
                            if (checkList.Count == 0)
                            {
                                waitBlock.Complete();
                            }
                        }
                    }
                });

            Logger.LogInformation("Downloading {count} files for {taskFolderName}", files.Count(),
                task.Folder.Name);
            // Downloads start only after the consumer is listening for their results.
            foreach (var file in files)
            {
                var tempPath = file.Path + ".tmpfile";
                // The original is moved aside only when no .tmpfile exists yet, so a copy kept by
                // an interrupted earlier run is not replaced.
                if (task.Overwrite && System.IO.File.Exists(file.Path) && !System.IO.File.Exists(tempPath))
                {
                    System.IO.File.Move(file.Path, file.Path + ".tmpfile");
                }


                // A file still present here (Overwrite off, or the move skipped) is kept as the
                // restored file and recorded with its size and write time.
                if (!System.IO.File.Exists(file.Path))
                {
                    await _fileManager.DownloadVersionAsync(file, file.VersionNumber, file.Path);
                    file.SynchedAt = DateTime.Now;
                    await _fileRepo.UpdateAsync(file);
                }
                else
                {
                    DeleteIfExist(tempPath);
                    checkList.TryRemove(file.Id, out _);
                    file.Type = Interoperability.Domains.FileSystem.Model.FileSystemEntry.FileSystemEntryType.File;

                    var fi = new FileInfo(file.Path);
                    file.ModifiedAt = fi.LastWriteTime;
                    file.Length = fi.Length;
                    await _fileRepo.UpdateAsync(file);
                }
            }


            // Covers runs where no download was started, so no event would complete the wait.
            if (checkList.Count == 0)
            {
                waitBlock.Complete();
            }


            await waitBlock.Completion;
            await _dlConsumer.StopAsync();
        }

        /// <summary>
        /// Fetches page FilesPage of the folder's descendant files and stores them as new rows,
        /// returning false once a page is empty. The page number is saved after the insert, so a
        /// restart fetches the next page.
        /// </summary>
        private async Task<bool> GetFilesAsync(ReinstallTask task)
        {
            var files =
                (await _folderApiClient.GetFilesOfDescendantsAsync(task.Folder, task.Folder.CloudId ?? -1,
                    task.FilesPage))
                .ToList();
            if (files.Count == 0)
            {
                return false;
            }

            foreach (var file in files)
            {
                // Cleared so the remote id is not kept as the local key.
                file.Id = 0;
                file.MonitoredFolderId = task.Folder.Id;
                file.PersistencyStatus = Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry
                    .ManagedFileSystemEntryPersistencyStatus.LocalOnly;
                file.MonitoringStatus = Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry
                    .ManagedFileSystemEntryMonitoringStatus.NotMonitored;
                // A file of a monitored folder, as the download reads it.
                file.ManagedType = Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry
                    .ManagedFileSystemEntryType.MonitoredChild;
                // Only files without DeletedAt become Virtual and so get downloaded by
                // DownloadFilesAsync; deleted ones are stored as File and skipped.
                file.Type = file.DeletedAt is null
                    ? Interoperability.Domains.FileSystem.Model.FileSystemEntry.FileSystemEntryType.Virtual
                    : Interoperability.Domains.FileSystem.Model.FileSystemEntry.FileSystemEntryType.File;
            }

            await _fileRepo.CreateRangeAsync(files);
            task.FilesPage++;
            await _reinstallRepo.UpdateAsync(task);
            return true;
        }

        /// <summary>
        /// Links each stored folder to the folder at its parent path. Example: root C:\R with Id 5,
        /// C:\R\a with Id 9 and C:\R\a\b with Id 10 give a the ParentId 5 and b the ParentId 9. A
        /// folder whose parent path is not stored gets 0, and ToDictionary throws if two folders
        /// share a path.
        /// </summary>
        private async Task AssignFoldersParentAsync(ReinstallTask task)
        {
            Logger.LogDebug("Assigning parent folders for {taskFolderName}", task.Folder.Name);
            if (task.Stage != ReinstallStage.AssignFoldersParents)
            {
                return;
            }

            var folders = (await _folderRepositoryFactory.ScopeAsync(async repository =>
                (await repository.QueryLazyAsync(f =>
                    f.MonitoredFolderId == task.Folder.Id)).ToList())).ToList();
            var refs = folders.ToDictionary(f => f.Path, f => f.Id);
            refs[task.Folder.Path] = task.Folder.Id;
            folders.ForEach(f => f.ParentId = refs.GetValueOrDefault(Path.GetDirectoryName(f.Path)));
            await _folderRepo.UpdateRangeAsync(folders);
            task.Stage++;
            await _reinstallRepo.UpdateAsync(task);
        }

        /// <summary>
        /// Fetches descendant folders page by page from FoldersPage until a page comes back empty.
        /// Each page is inserted, and the next page number is saved so a restart continues from
        /// there. With pages of 50, 50 and 12 folders, 112 folders are stored and FoldersPage ends
        /// three higher.
        /// </summary>
        private async Task RestoreSubFoldersAsync(ReinstallTask task)
        {
            Logger.LogInformation("Restoring subfolders of {taskFolderName}", task.Folder.Name);
            if (task.Stage != ReinstallStage.GetSubFolders)
            {
                return;
            }

            var folders =
                await _folderApiClient.GetFolderDescendantsAsync(task.Folder, task.Folder.CloudId ?? -1,
                    task.FoldersPage);
            var totalFoldersCount = 0;
            while (folders.Count() > 0)
            {
                totalFoldersCount += folders.Count();
                foreach (var folder in folders)
                {
                    // The remote id is kept as CloudId and the local Id is reset. ParentId stays
                    // empty until AssignFoldersParentAsync sets it.
                    folder.CloudId = folder.Id;
                    folder.Id = 0;
                    folder.Type = Interoperability.Domains.FileSystem.Model.FileSystemEntry.FileSystemEntryType.Folder;
                    folder.ManagedType = Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry
                        .ManagedFileSystemEntryType.MonitoredChild;
                    folder.MonitoredFolderId = task.Folder.Id;
                    folder.MonitoringStatus = Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry
                        .ManagedFileSystemEntryMonitoringStatus.NotMonitored;
                    folder.ParentId = null;
                }

                await _folderRepo.CreateRangeAsync(folders);
                task.FoldersPage++;
                await _reinstallRepo.UpdateAsync(task);

                folders =
                    await _folderApiClient.GetFolderDescendantsAsync(task.Folder, task.Folder.CloudId ?? -1,
                        task.FoldersPage);
            }

            Logger.LogInformation("Total {totalFoldersCount} subfolders restored for {taskFolderName}",
                totalFoldersCount, task.Folder.Name);
            task.Stage++;
            await _reinstallRepo.UpdateAsync(task);
        }
    }
}
