/*
 * Rebuilds local backup state after a reinstall and then restores folder contents from the cloud.
 * InsertFoldersAsync combines the folders requested in the runtime context with the cloud folder
 * list and the user's policy, saves the resulting folder rows, and links known folders to the
 * local profile records. CreateTasksAsync turns root monitored folders into persisted reinstall
 * tasks. InitializeAsync then feeds every unfinished task through a Dataflow ActionBlock that
 * calls the restore manager, and it reports the outcome through OnCompletion. ReinstallAsync runs
 * these three steps in that order, while InitializeAsync can also be called on its own to resume
 * saved tasks.
 */
using System.Linq.Expressions;
using System.Threading.Tasks.Dataflow;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.FolderBackup.Components;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
                using Microsoft.Extensions.Logging;
using Autofac;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;
using FileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry.FileSystemEntryType;

namespace Sytetor.Backup.Desktop.FolderBackup.Services;

/// <summary>
/// Represents a service for managing reinstallation of folders.
/// </summary>
public class ReinstallService : ServiceBase<IFolderBackupContext>, IReinstallService
{
    /// <summary>
    /// The block writes each task back here after its restore attempt, so a later InitializeAsync
    /// call re-queues only tasks whose Stage is not Completed.
    /// </summary>
    private readonly IDataEntityRepository<ReinstallTask, long> _taskRepo;
    /// <summary>
    /// Used only by CreateTasksAsync through ScopeAsync; InsertFoldersAsync works through
    /// _folderRepo instead.
    /// </summary>
    private readonly Func<IDataEntityRepository<Folder, long>> _folderRepositoryFactory;
    private readonly IDataEntityRepository<Folder, long> _folderRepo;
    private readonly IDataEntityRepository<File, long> _fileRepo;
    private readonly IDataEntityRepository<KnownUserProfile, long> _knownUserProfileRepository;
    private readonly IRestoreManager _restoreManager;
    /// <summary>
    /// Replaced on each InitializeAsync call that finds unfinished tasks, and stays null if no such
    /// call has happened; CreateTask posts into whichever block is current.
    /// </summary>
    private ActionBlock<ReinstallTask> _reinstallBlock;
    private readonly IFolderApiClient _folderApi;
    private readonly IPolicyApiClient _policyApiClient;
    private readonly IUsersApiClient _usersApiClient;
    private readonly IInstallationService _installationService;

    /// <summary>
    /// Initializes a new instance of the <see cref="ReinstallService"/> class.
    /// </summary>
    public ReinstallService(
        ILifetimeScope lifetimeScope,
        IDataEntityRepository<ReinstallTask, long> taskRepo,
        Func<IDataEntityRepository<Folder, long>> folderRepositoryFactory,
        IDataEntityRepository<Folder, long> folderRepo,
        IDataEntityRepository<File, long> fileRepo,
        IDataEntityRepository<KnownUserProfile, long> knownUserProfileRepository,
        IRestoreManager restoreManager,
        IFolderApiClient folderApi,
        IPolicyApiClient policyApiClient,
        IUsersApiClient usersApiClient,
        IInstallationService installationService
        ) : base(lifetimeScope)
    {
        this._taskRepo = taskRepo;
        this._folderRepositoryFactory = folderRepositoryFactory;
        this._folderRepo = folderRepo;
        this._fileRepo = fileRepo;
        this._knownUserProfileRepository = knownUserProfileRepository;
        this._restoreManager = restoreManager;
        this._folderApi = folderApi;
        this._policyApiClient = policyApiClient;
        this._usersApiClient = usersApiClient;
        this._installationService = installationService;
    }

    /// <summary>
    /// Gets or sets the status of the installation.
    /// </summary>
    public ReinstallStatus InstallStatus { get; set; }

    /// <summary>
    /// Gets or sets the OnCompletion handler
    /// </summary>
    public Func<bool, Exception, Task> OnCompletion { private get; set; }

    /// <summary>
    /// Initializes the reinstall service.
    /// </summary>
    /// <returns>An asynchronous task representing the operation.</returns>
    public async Task<IServiceResponse<bool>> InitializeAsync()
    {
        // Tasks from earlier runs are included, so an interrupted reinstall resumes with every
        // task that has not reached Completed.
        var savedTasks = (from t in (await this._taskRepo.GetAllAsync())
            where t.Stage != ReinstallStage.Completed                          //If Completed Ignore
            select t).ToList();
        if (savedTasks.Any())
        {
            var res = true;
            InstallStatus = ReinstallStatus.InProgress;
            // With default options an ActionBlock handles one message at a time in the order sent,
            // so folders restore one after another and the updates to res never overlap.
            _reinstallBlock = new ActionBlock<ReinstallTask>(async (t) =>
            {
                var before = res;
                var execRes = await _restoreManager.ReinstallFolderAsync(t);
                res = before && execRes;
                // The task is saved whether ReinstallFolderAsync returned true or false, so any
                // change it made to t is kept. An exception here or in the restore faults the
                // block and drops the tasks still queued.
                await this._taskRepo.UpdateAsync(t);
            });
            // Each saved task is posted through CreateTask; an ActionBlock without a bounded
            // capacity accepts every post at once.
            await savedTasks.ForEachAsync(CreateTask);

            // Complete must follow all posts, because a completed block declines further messages.
            // Completion then finishes only after the queued tasks are processed.
            _reinstallBlock.Complete();
            if (OnCompletion != null) { 
                // The continuation is not awaited, so this method returns before any folder is
                // restored. Without an OnCompletion handler, InvokeOnCompletion never runs, and
                // InstallStatus stays InProgress.
                _reinstallBlock.Completion.ContinueWith(InvokeOnCompletion);
            }
        }
        else
        {
            // Reached only when no unfinished task exists. The reinstall counts as finished only
            // if ReInstallFolders is non-null and empty; a null list leaves both statuses
            // unchanged.
            if (Context.Runtime.ReInstallFolders != null && Context.Runtime.ReInstallFolders.Count() == 0)
            {
                Context.Runtime.ActiveInstallation.InstallationStatus = Interoperability.Domains.Application.Model.InstallationStatus.InstallationInProgress;
                InstallStatus = ReinstallStatus.Completed;
            }
        }
        // The response is true on both branches; restore failures arrive later through
        // OnCompletion.
        return (Context.MessageFactory.CreateServiceResponse(this, true));
    }


    /// <summary>
    /// Initializes reinstall from scratch
    /// </summary>
    /// <param name="overwrite">whether overwrite or not</param>
    /// <returns>An asynchronous task representing the operation.</returns>
    public async Task<IServiceResponse<bool>> ReinstallAsync(bool overwrite = false)
    {
        bool result = true;
        try
        {
            //Step1: Insert folders into db
            Logger.LogInformation("Reinstall preparation has started");
            // The order matters: tasks are built from folder rows, so the rows must be inserted
            // first, and InitializeAsync then queues those tasks.
            await this.InsertFoldersAsync();
            await this.CreateTasksAsync(overwrite);
            await this.InitializeAsync();
        }
        catch (Exception ex)
        {
            result = false;
            // Any exception in the three steps lands here. Rows and tasks written before the
            // failure are not removed.
            Logger.LogError(ex, "Reinstall preparation has failed");
        }
        return Context.MessageFactory.CreateServiceResponse(this, result);
    }

    private async Task CreateTasksAsync(bool overwrite)
    {
        // Only root regular folders (no parent) get a task. This is every such folder in the
        // database, not just the ones inserted in this run. A task starts at the restore's first
        // stage, sub-folders.
        var savedTasks = (await this._folderRepositoryFactory.ScopeAsync(async repository =>
                    (await repository.QueryLazyAsync(f => f.ParentId == null && f.ManagedType == ManagedFileSystemEntryType.MonitoredChild)).ToList()))
                .Select(f => new ReinstallTask() { Stage = ReinstallStage.GetSubFolders, Folder = f, Overwrite = overwrite });

        // The Select is lazy, so the task objects are built when CreateRangeAsync enumerates them,
        // after the scoped query has already produced its list.
        await this._taskRepo.CreateRangeAsync(savedTasks);
    }

    /// <summary>
    /// Insert folders async.
    /// </summary>
    /// <returns>An asynchronous task representing the operation.</returns>
    private async Task InsertFoldersAsync()
    {
        // The same cloud list is used twice: to match requested folders and to drive the
        // known-folder loop below.
        var remoteFolders = await _folderApi.GetFoldersAsync();

        // A null ReInstallFolders becomes an empty list, which skips the requested-folder loop.
        var localFoldersToBeRestored = Context.Runtime.ReInstallFolders?.ToList() ?? new List<Folder>();
        var localFoldersToBeRestoredInDb = new List<Folder>();


        if (localFoldersToBeRestored != null && localFoldersToBeRestored.Any())
        {
            Logger.LogDebug("Reinstall Folders Count : {Count}", localFoldersToBeRestored.Count());
            InstallStatus = ReinstallStatus.InProgress;
            int i = 1;
            foreach (var folderRequestedToBeRestored in localFoldersToBeRestored)
            {
                // A folder matches by exact Path and Name, or, for a cloud known folder, by known
                // folder path ignoring case. The first match in cloud order wins.
                var matchedFromRemoteFolders = remoteFolders.FirstOrDefault(f=>
                    (
                        f.Path == folderRequestedToBeRestored.Path &&
                        f.Name == folderRequestedToBeRestored.Name
                    ) || (
                        f.IsKnownFolder && string.Equals(f.KnownFolderPath, folderRequestedToBeRestored.KnownFolderPath,
                            StringComparison.OrdinalIgnoreCase)
                    ));
                if (matchedFromRemoteFolders != null)
                {
                    // Known folders found in the cloud are skipped here because the second loop
                    // handles them. A regular folder that matches takes the cloud id, and one with
                    // no match is saved without a CloudId.
                    if (matchedFromRemoteFolders.IsKnownFolder)
                        continue;
                    folderRequestedToBeRestored.CloudId = matchedFromRemoteFolders.Id;
                }

                folderRequestedToBeRestored.Id = 0;
                folderRequestedToBeRestored.MonitoringStatus = ManagedFileSystemEntryMonitoringStatus.NotMonitored;
                // MonitoredChild is one of the two conditions CreateTasksAsync filters on. The
                // other, a null ParentId, is left as it was on the requested folder.
                folderRequestedToBeRestored.ManagedType = ManagedFileSystemEntryType.MonitoredChild;
                folderRequestedToBeRestored.Type = FileSystemEntryType.Folder;
                folderRequestedToBeRestored.CreatedAt = DateTime.Now;

                // Matching above used the old Path. Only the saved row takes NewPath; for example,
                // Path "C:\Data" with NewPath "D:\Data" is stored as "D:\Data".
                if (!string.IsNullOrWhiteSpace(folderRequestedToBeRestored.NewPath))
                    folderRequestedToBeRestored.Path = folderRequestedToBeRestored.NewPath;
                localFoldersToBeRestoredInDb.Add(folderRequestedToBeRestored);
                Logger.LogDebug("Saving Folder {Name} . {Count}/{TotalCount}", folderRequestedToBeRestored.Name,
                    i, localFoldersToBeRestored.Count());
                i++;
            }
        }
        // The policy is fetched first because its CloudId selects which policy folder list is
        // read.
        var policyFolders = await this._policyApiClient.GetPolicyFoldersAsync((await _usersApiClient.GetMyPolicyAsync()).CloudId);
        // This holds every local folder row, not only known folders, read before this run's
        // inserts.
        var existingKnownFolders = await this._folderRepo.GetAllAsync();
        var unprocessedCloudKnownFolders = remoteFolders.Where(item => item.IsKnownFolder &&
                                                                              !string.IsNullOrWhiteSpace(item
                                                                                  .KnownFolderPath)).Select(item => item).ToList();
        // These are the profile records that receive the folder ids of the new known folders at
        // the end.
        var localKnownFolderPathDefinitions =
            await this._knownUserProfileRepository.QueryAsync(item => item.DeletedAt == null);
        foreach (var unprocessedCloudKnownFolder in unprocessedCloudKnownFolders)
        {
            bool requiresUpdateInCloud = false;
            // The cloud id moves to CloudId, so the cloud update below and the local row keep it
            // once Id is cleared for the insert.
            unprocessedCloudKnownFolder.CloudId = unprocessedCloudKnownFolder.Id;
            var isUnproccessedFolderKnownFolderInActivePolicy =
                policyFolders.List.Any(item =>
                    string.Equals(item.KnownFolderPath, unprocessedCloudKnownFolder.KnownFolderPath,
                        StringComparison.OrdinalIgnoreCase));
            // Trailing spaces and separators are trimmed so paths like "C:\Users\a\Desktop\" and
            // "C:\Users\a\Desktop" compare equal. When no local profile resolves it, the cloud
            // path stands.
            var currentActualPathOfKnownFolder = (unprocessedCloudKnownFolder
                .ResolveActualPath(localKnownFolderPathDefinitions).FirstOrDefault() ?? unprocessedCloudKnownFolder.Path)?.TrimEnd(' ', Path.DirectorySeparatorChar);
            if (!isUnproccessedFolderKnownFolderInActivePolicy)
            {

                Logger.LogDebug( 
                    "Reinstall is converting a cloud known folder ({KnownFolderName}) to a regular monitored folder as it is not defined as a Known Folder in the user's policy: {CloudKnownFolder}",
                    unprocessedCloudKnownFolder.KnownFolderPath, unprocessedCloudKnownFolder);

                // Once IsKnownFolder is false, the linking switch below ignores this folder, and
                // the cloud record is updated to match.
                unprocessedCloudKnownFolder.IsPolicyFolder = false;
                unprocessedCloudKnownFolder.IsKnownFolder = false;
                unprocessedCloudKnownFolder.KnownFolderPath = string.Empty;
                requiresUpdateInCloud = true;
                // The lookup uses the cloud Path and Name, which are still unchanged at this
                // point. The resolved path used in the duplicate check was computed before any
                // NewPath is applied here.
                var restoredFolder = localFoldersToBeRestored.FirstOrDefault(f =>
                    (f.Path == unprocessedCloudKnownFolder.Path && f.Name == unprocessedCloudKnownFolder.Name));
                if (!string.IsNullOrWhiteSpace(restoredFolder?.NewPath))
                {
                    unprocessedCloudKnownFolder.Id = 0;
                    unprocessedCloudKnownFolder.Path = restoredFolder.NewPath;
                }
            }
            else
            {
                //Known Folder is still defined as known folder
                Logger.LogDebug("Reinstall is processing cloud known folder ({KnownFolderName}) as it is still defined as a Known Folder in the user's policy.",
                    unprocessedCloudKnownFolder.KnownFolderPath);
                // Both sides are trimmed the same way. For example, cloud "D:\Desk\" against local
                // "C:\Users\a\Desktop" differs, so the cloud Path is rewritten. When no profile
                // resolved a path, the fallback is the cloud Path itself, and the two always
                // match.
                if (!string.Equals(unprocessedCloudKnownFolder.Path.TrimEnd(' ', Path.DirectorySeparatorChar), currentActualPathOfKnownFolder, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.LogDebug(
                        "Reinstall has detected a physical path mismatch for the known folder {KnownFolderName}. A cloud-side folder aupdate will occur." +
                        "\nActual local path: {ActualLocalPathOfKnownFolder}" +
                        "\nPath defined in cloud folder: {CloudKnownFolder}", unprocessedCloudKnownFolder.KnownFolderPath, currentActualPathOfKnownFolder, unprocessedCloudKnownFolder);

                    //Physical path does not match with the one in the cloud, correct it
                    unprocessedCloudKnownFolder.Path = currentActualPathOfKnownFolder;
                    requiresUpdateInCloud = true;
                }
            }


            //Ensure the path is neither among the folders to be created nor among the folders already in the local db
            var notAlreadyFallenInFolder = localFoldersToBeRestoredInDb.All(folder => !string.Equals(folder.Path.TrimEnd(' ', Path.DirectorySeparatorChar), currentActualPathOfKnownFolder,
                     StringComparison.OrdinalIgnoreCase))
                &&
                existingKnownFolders.All(folder => !string.Equals(folder.Path.TrimEnd(' ', Path.DirectorySeparatorChar), currentActualPathOfKnownFolder,
                     StringComparison.OrdinalIgnoreCase));
            if (notAlreadyFallenInFolder)
            {
                // This is the same reset given to requested folders, so the folder qualifies for a
                // reinstall task unless it carries a ParentId.
                unprocessedCloudKnownFolder.Id = 0;
                unprocessedCloudKnownFolder.MonitoringStatus = ManagedFileSystemEntryMonitoringStatus.NotMonitored;
                unprocessedCloudKnownFolder.ManagedType = ManagedFileSystemEntryType.MonitoredChild;
                unprocessedCloudKnownFolder.Type = FileSystemEntryType.Folder;
                unprocessedCloudKnownFolder.CreatedAt = DateTime.Now;

                Logger.LogDebug(
                    "Reinstall is defining the cloud known folder ({KnownFolderName}) locally: {CloudKnownFolder}",
                    unprocessedCloudKnownFolder.KnownFolderPath, unprocessedCloudKnownFolder);

                localFoldersToBeRestoredInDb.Add(unprocessedCloudKnownFolder);
            }
            else {
                Logger.LogDebug(
                "Reinstall is skipping the cloud known folder ({KnownFolderName}) as it is already defined locally: {CloudKnownFolder}",
                unprocessedCloudKnownFolder.KnownFolderPath, unprocessedCloudKnownFolder);
            }
            // The cloud update does not depend on the local decision: a folder skipped as already
            // present is still corrected in the cloud if needed.
            if (requiresUpdateInCloud)
            {
                await this._folderApi.UpdateFolderAsync(unprocessedCloudKnownFolder);
            }

        }
        if (localFoldersToBeRestoredInDb != null && localFoldersToBeRestoredInDb.Any())
        {
            Logger.LogDebug("Reinstall is committing local db chagnes..");
            // All new rows are inserted in one call. The ids used below come from a fresh read,
            // not from the objects that were passed in.
            await this._folderRepo.CreateRangeAsync(localFoldersToBeRestoredInDb);

            var refreshedKnownFolders = await this._folderRepo.GetAllAsync();
            // Every local known folder is linked, including ones that existed before this run.
            refreshedKnownFolders.Where(folder => folder.IsKnownFolder).ForEach(localKnownFolder =>
            {
                Logger.LogDebug("Reinstall is relating the locally created known folder ({KnownFolder}) to the user's local known folder profile..",
                    localKnownFolder.KnownFolderPath);

                // Matching is exact and case-sensitive. Any other KnownFolderPath links nothing,
                // and "Pictures" maps to ImagesFolderId. Every non-deleted profile receives the
                // same id, and if two known folders share a path name, the later one wins.
                switch (localKnownFolder.KnownFolderPath)
                {
                    case "Desktop":
                        localKnownFolderPathDefinitions.ForEach(knownFolderDefinition => knownFolderDefinition.DesktopFolderId = localKnownFolder.Id);
                        break;
                    case "Documents":
                        localKnownFolderPathDefinitions.ForEach(knownFolderDefinition => knownFolderDefinition.DocumentsFolderId = localKnownFolder.Id);
                        break;
                    case "Pictures":
                        localKnownFolderPathDefinitions.ForEach(knownFolderDefinition => knownFolderDefinition.ImagesFolderId = localKnownFolder.Id);
                        break;
                    case "Videos":
                        localKnownFolderPathDefinitions.ForEach(knownFolderDefinition => knownFolderDefinition.VideosFolderId = localKnownFolder.Id);
                        break;
                    case "Music":
                        localKnownFolderPathDefinitions.ForEach(knownFolderDefinition => knownFolderDefinition.MusicFolderId = localKnownFolder.Id);
                        break;
                }
            }
            );



            // This runs only when something was inserted, so profiles stay untouched if every
            // folder was skipped.
            await _knownUserProfileRepository.UpdateRangeAsync(localKnownFolderPathDefinitions);

        }
    }

    /// <summary>
    /// Gets the reinstall tasks asynchronously.
    /// </summary>
    /// <returns>A task representing the asynchronous operation.</returns>
    public async Task<IServiceResponse<IEnumerable<ReinstallTaskResponse>>> GetReinstallTasksAsync()
    {
        // Completed tasks are included, so the response lists the whole reinstall and not just the
        // remaining work.
        var savedTasks = (await this._taskRepo.GetAllAsync());
        var reinstallTasksResponse = Context.Mapper.Map<IEnumerable<ReinstallTaskResponse>>(savedTasks);
        foreach (var reinstallTask in reinstallTasksResponse)
        {
            // The downloaded count is the number of local File rows whose MonitoredFolderId is the
            // task folder's local Id.
            reinstallTask.DownloadedFileCount = await this._fileRepo.CountAsync(x => x.MonitoredFolderId == reinstallTask.Folder.Id && x.Type == FileSystemEntryType.File);

            // This needs a CloudId. A folder saved without a cloud match has none, so it has no
            // cloud files to count and its total stays 0.
            if (reinstallTask.Folder.CloudId == null)
                continue;

            // One cloud request is made per task, one after another, to read the folder's total
            // file count.
            var cloudFolder = await _folderApi.GetFolderAsync(reinstallTask.Folder, reinstallTask.Folder.CloudId.Value);
            reinstallTask.TotalFileCount = cloudFolder.TotalFileCount;
        }

        return (Context.MessageFactory.CreateServiceResponse(this, reinstallTasksResponse));

    }

    /// <summary>
    /// Retrieves the folders that exist in the cloud.
    /// </summary>
    /// <param name="request">The service request.</param>
    /// <returns>An asynchronous task that represents the operation. The task result contains the service response with the folders that exist in the cloud.</returns>
    public async Task<IServiceResponse<IEnumerable<Folder>>> GetFoldersExistInTheCloudAsync(IServiceRequest request) =>
        await TryServiceResponseAsync(async () =>
         {
             // The cloud folders are returned in the shape of local rows, with the cloud id moved
             // to CloudId, but nothing is saved.
             var remoteFolders = await _folderApi.GetFoldersAsync();
             foreach (var remoteFolder in remoteFolders)
             {
                 remoteFolder.CloudId = remoteFolder.Id;
                 remoteFolder.Id = 0;
                 remoteFolder.MonitoringStatus = ManagedFileSystemEntryMonitoringStatus.NotMonitored;
                 remoteFolder.ManagedType = ManagedFileSystemEntryType.MonitoredChild;
                 remoteFolder.Type = FileSystemEntryType.Folder;
                 // Known folders always count as existing; any other folder is checked on disk at
                 // its cloud Path.
                 remoteFolder.IsExist = remoteFolder.IsKnownFolder || IsPathExist(remoteFolder.Path);
             }
             return remoteFolders;
         });

    /// <summary>
    /// Directory.Exists returns false for a null, empty or invalid path, and also when access is
    /// denied.
    /// </summary>
    internal static bool IsPathExist(string folderPath) => Directory.Exists(folderPath);

    private async Task CreateTask(ReinstallTask t)
    {
        // SendAsync is used in place of Post so each send can be awaited inside ForEachAsync.
        await _reinstallBlock.SendAsync(t);
    }

    private async Task InvokeOnCompletion(Task task)
    {
        // The flag is false when the block faulted, which happens when a restore or task update
        // threw; the flattened exception goes to the handler.
        await OnCompletion(task.IsCompletedSuccessfully, task.Exception?.Flatten() ?? null);
        Context.Runtime.ActiveInstallation.InstallationStatus = Interoperability.Domains.Application.Model.InstallationStatus.InstallationInProgress;
        var request = Context.MessageFactory.CreateServiceRequest(this, Context.Runtime.ActiveInstallation);
        // This call is not awaited, so InstallStatus becomes Completed without waiting for the
        // installation update to finish.
        _installationService.UpdateInstallationAsync(request);
        InstallStatus = ReinstallStatus.Completed;
    }
}
