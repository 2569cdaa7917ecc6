/*
 * Handles folder requests for the V2 folder backup service and reconciles policy folders.
 * PolicyFolderSync reads the file-system rows flagged as policy folders and parses each into a
 * policy entry. When asked to sync, it overwrites matching stored Folder rows, clears the flag on
 * rows the cloud no longer lists, creates rows for new entries and links known folders into the
 * user profile. The request handlers share the in-memory _monitoredFolders list and the database
 * security service's UserBackupTasks dictionary, which is keyed by folder path. Adding a folder
 * queues quota checks, logs the folder and starts polling or whitelists it; removing it drops the
 * folder from the list, its backup task and the whitelist. The queries return filtered and
 * enriched copies, or a single folder read from the cloud data store.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Utility.Comparers;
using static Sytetor.Backup.Desktop.Interoperability.Extensions.ObjectExtensions;
using AutoLogTypes = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.AutoLogTypes;
using DatabaseBackupTask = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.DatabaseBackupTask;
using IMessage = Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message.IMessage;

namespace Sytetor.Backup.Desktop.FolderBackup.V2;

public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
{
    public FolderBackupServiceV2(IFolderBackupContext context) : base(context)
    {
    }

    /// <summary>
    /// Scan and store any policy folders 
    /// </summary>
    private async Task PolicyFolderSync(bool performFolderSync = false)
    {
        // Filled from the file-system store and used both as the cloud list and as the filter for
        // Folder rows; when performFolderSync is false the method stops after these reads and
        // parses and writes nothing.
        HashSet<string> cloudPolicyFolderPaths;

        using (var fileSystemRepository =
               Context.Repositories.GetRepository<IFileSystemRepository>(SytetorApplication.DATABASE_CONTEXT_ID))
        {
            // The repository is disposed before any Folder repository is opened; only each entry's
            // Path is kept, and the HashSet drops exact duplicate paths under default string
            // equality.
            cloudPolicyFolderPaths = (await fileSystemRepository.QueryLazyAsync(f => f.IsPolicyFolder))
                .Select(f => f.Path).ToHashSet();
        }

        // Each path becomes a policy entry with origin LocalService, and these objects are the
        // ones passed to UpdateAsync and CreateAsync below.
        var cloudPolicyFolders = cloudPolicyFolderPaths
            .Select(path => CloudPolicyDirectory.ParsePath(path, Context, AssetOrigin.LocalService))
            .ToList();

        // Matching between cloud entries and stored rows goes through this comparer, while the
        // HashSet above uses default string equality.
        var pathComparer = new FilesystemEntryPathComparer();

        List<Folder> existingPolicyFolders;

        async Task<IEnumerable<Folder>> FoldersHelper(IRepository<Folder, long> repository)
        {
            // A row is loaded if its path is a current cloud policy path or it is still flagged
            // IsPolicyFolder, so rows the cloud has dropped are included and can be released
            // below; soft-deleted rows come back too, and each loop filters them by DeletedAt.
            return (await repository.QueryLazyAsync(folder => cloudPolicyFolderPaths.Contains(folder.Path) || folder.IsPolicyFolder)).ToList();
        }

        //iterate existing policy folders
        if (performFolderSync)
        {
            // This repository serves only the read; every write below opens its own repository.
            using (var folderRepository =
                   Context.Repositories.GetRepository<IRepository<Folder, long>>(SytetorApplication.DATABASE_CONTEXT_ID))
            {
                existingPolicyFolders = (await FoldersHelper(folderRepository)).ToList();
            }

            //iterate validated policy folders
            foreach (var existingPolicyFolder in existingPolicyFolders)
            {
                // Soft-deleted rows are never overwritten, even when the cloud still lists their
                // path.
                if (existingPolicyFolder.DeletedAt.HasValue) continue;

                //if the policy exists in cloud, store it
                var cloudPolicyFolder = cloudPolicyFolders.FirstOrDefault(policyFolder =>
                    pathComparer.Equals(policyFolder.Path, existingPolicyFolder.Path));

                if (cloudPolicyFolder == null) continue;

                using (var folderRepository =
                       Context.Repositories.GetRepository<IRepository<Folder, long>>(SytetorApplication
                           .DATABASE_CONTEXT_ID))
                {
                    // The cloud entry takes the stored row's Id and is written back in its place.
                    cloudPolicyFolder.Id = existingPolicyFolder.Id;
                    // Example: stored rows A and B are live, C is soft-deleted, and the cloud
                    // lists A, C and D; only A is updated here, B is released by the next loop,
                    // and C and D are created by the last one.
                    await folderRepository.UpdateAsync(cloudPolicyFolder);
                }
            }

            //release policy folders that are no longer defined in cloud
            foreach (var removedPolicyFolder in existingPolicyFolders.Where(existingPolicyFolder =>
                         !existingPolicyFolder.DeletedAt.HasValue && cloudPolicyFolders.All(policyFolder =>
                             !pathComparer.Equals(policyFolder.Path, existingPolicyFolder.Path))).ToList())
            {
                // Declared with using inside the loop, so each iteration's repository is disposed
                // at the end of that iteration.
                using var folderRepository =
                    Context.Repositories.GetRepository<IRepository<Folder, long>>(SytetorApplication
                        .DATABASE_CONTEXT_ID);

                // The row is not deleted; only its policy flag is cleared and written back.
                removedPolicyFolder.IsPolicyFolder = false;

                await folderRepository.UpdateAsync(removedPolicyFolder);
            }

            // A cloud entry counts as new when no live stored row has its path, so a path whose
            // only stored row is soft-deleted gets a fresh row.
            foreach (var newPolicyFolder in cloudPolicyFolders.Where(policyFolder =>
                         existingPolicyFolders.All(existingPolicyFolder =>
                             !pathComparer.Equals(existingPolicyFolder.Path, policyFolder.Path) ||
                             existingPolicyFolder.DeletedAt.HasValue)).ToList())
            {
                using var folderRepository =
                    Context.Repositories.GetRepository<IRepository<Folder, long>>(SytetorApplication
                        .DATABASE_CONTEXT_ID);
                // Opened for every new folder, though it is used only when the folder has a
                // KnownFolderId and a profile exists.
                using var knownUserProfileRepository =
                    Context.Repositories.GetRepository<IRepository<KnownUserProfile, long>>(SytetorApplication.DATABASE_CONTEXT_ID);
                newPolicyFolder.IsPolicyFolder = true;

                // res.Data carries the created row, whose Id the profile links to below.
                var res = await folderRepository.CreateAsync(newPolicyFolder);

                // Folders without a KnownFolderId stop here; continue still disposes both
                // repositories through their using declarations.
                if (newPolicyFolder.KnownFolderId == null) continue;

                //update known folder access
                void UpdateKnownFolderAccess(KnownUserProfile knownFolderDefinition)
                {
                    // Matched against KnownUserProfile property names, and Pictures sets
                    // ImagesFolderId; any other KnownFolderPath leaves the profile unchanged,
                    // though it is still updated below.
                    switch (newPolicyFolder.KnownFolderPath)
                    {
                        case nameof(KnownUserProfile.Desktop):
                            knownFolderDefinition.DesktopFolderId = res.Data.Id;
                            break;
                        case nameof(KnownUserProfile.Documents):
                            knownFolderDefinition.DocumentsFolderId = res.Data.Id;
                            break;
                        case nameof(KnownUserProfile.Pictures):
                            knownFolderDefinition.ImagesFolderId = res.Data.Id;
                            break;
                        case nameof(KnownUserProfile.Videos):
                            knownFolderDefinition.VideosFolderId = res.Data.Id;
                            break;
                        case nameof(KnownUserProfile.Music):
                            knownFolderDefinition.MusicFolderId = res.Data.Id;
                            break;
                    }
                }

                // Only the first cached profile is linked; if there is none, the new folder stays
                // created but no profile changes.
                var knownFolderDefinition = knownUserProfileRepository.CreateCached().FirstOrDefault();

                if (knownFolderDefinition == null) continue;

                UpdateKnownFolderAccess(knownFolderDefinition);

                await knownUserProfileRepository.UpdateAsync(knownFolderDefinition);
            }
        }
    }

    /// <summary>
    /// Returns false if any step throws and true otherwise; the folder is not added to
    /// _monitoredFolders here.
    /// </summary>
    private async Task<bool> ExecuteAddFolderAsync(IServiceRequest<AddFolderRequest> request)
    {
        MonitoredFolder? monitoredFolder = null;

        try
        {
            monitoredFolder = request.Data.Folder;

            //add manual folders to the quota service to be checked later.
            if (monitoredFolder.Origin == AssetOrigin.LocalUser)
            {
                // Only LocalUser folders are queued for the quota service's manual folder check.
                Context.Runtime.QuotaService.CheckManualFolders.Add(monitoredFolder);
            }

            if (monitoredFolder.Origin == AssetOrigin.Cloud)
            {
                // For Cloud folders, the configured user is saved before logging and polling
                // start.
                await _configurationRepository.UpdateAsync(Context.Config.RootModel.User);

                // After logging, polling starts on a separate task that is not awaited, so the
                // method returns before polling runs and exceptions from polling never reach the
                // catch below.
                Context.Services.AutoLogService.Log(AutoLogTypes.CloudFolderAdded,
                    path: monitoredFolder.Path, details: monitoredFolder.KnownFolderPath);

                //start tracking service folder
                _ = Task.Run(() => StartCloudProcessingPollingAsync(monitoredFolder, 1));
            }
            else
            {
                // Every non-Cloud origin, LocalUser included, is logged with its origin name, and
                // its root path is whitelisted in the command monitor.
                Context.Services.AutoLogService.Log(AutoLogTypes.FolderAdded,
                    path: monitoredFolder.Path, details: monitoredFolder.Origin.ToString());

                Context.Services.CommandLineService.CmdMonitor.WhiteListRoot(monitoredFolder.Path);
            }
        }
        catch (Exception ex)
        {
            // The exception is swallowed and callers see only false; steps that ran before the
            // failure, such as the quota queue entry, stay in place.
            return false;
        }

        return true;
    }

    /// <summary>
    /// Always returns true, even when no monitored folder has the requested id, in which case
    /// nothing changes.
    /// </summary>
    private bool ExecuteRemoveFolder(IServiceRequest<RemoveFolderRequest> request)
    {
        // Only the first folder with a matching Id is removed.
        var folder = _monitoredFolders.FirstOrDefault(f => f.Id == request.Data.FolderId);

        if (folder != null)
        {
            _monitoredFolders.Remove(folder);

            Context.Services.AutoLogService.Log(AutoLogTypes.FolderRemoved, path: folder.Path);

            var databaseSecurityService = Context.Services.DatabaseSecurityService;

            // Backup tasks are keyed by folder path; a missing key is logged as an error, but the
            // whitelist removal still runs.
            if (!databaseSecurityService.UserBackupTasks.Remove(folder.Path))
                _logger.LogError("Unable to remove backup task for {accountFolderPath}.",folder.Path);

            //remove from cmd monitor whitelist
            Context.Services.CommandLineService.CmdMonitor.RemoveFromWhiteList(folder.Path);
        }

        return true;
    }
    

    /// <summary>
    /// Returns every task in UserBackupTasks, not only eligible ones; the EligibleForBackup flags
    /// are set in place on the shared task objects, so each call overwrites the flags of the
    /// previous call.
    /// </summary>
    private IEnumerable<DatabaseBackupTask> ExecuteGetBackupTask(IServiceRequest<BackupTaskQuery> request)
    {
        // When backup tasks are disabled, no flag is touched and an empty sequence is returned.
        if (!Context.Services.DatabaseSecurityService.BackupTasksEnabled) return Enumerable.Empty<DatabaseBackupTask>();

        // With IgnoreNonUserFolders set, only LocalUser folders count; otherwise every monitored
        // folder does.
        var folders = _monitoredFolders
            .Where(f => !request.Data.IgnoreNonUserFolders ||
                        f.Origin == AssetOrigin.LocalUser)
            .ToList();

        //find eligible folders
        var folderPaths = folders.Select(f => f.Path).ToList();

        //set folders as backup tasks
        foreach (var (key, task) in Context.Services.DatabaseSecurityService.UserBackupTasks)
        {
            // Exact string match of the task key against folder paths: with IgnoreNonUserFolders
            // set and a Cloud folder at a task's key path, that task gets false.
            task.EligibleForBackup = folderPaths.Contains(key);
        }

        return Context.Services.DatabaseSecurityService.UserBackupTasks.Values;
    }

    /// <summary>
    /// Each result is a new record made by a with-expression, so the entries in _monitoredFolders
    /// are not reassigned; without an access token, accountRoots is null and every FolderUrl comes
    /// back null.
    /// </summary>
    private async Task<List<MonitoredFolder>> ExecuteGetFoldersAsync(IServiceRequest<RootFoldersQuery> request)
    {
        //load files from the db
        var accountRoots = request.Data.AccessToken == null
            ? null
            : await Context.Services.CloudDataService.LoadUserFoldersFromDisplayResources(request.Data.AccessToken);

        // Origin is treated as flags: a folder passes when it shares any bit with OriginFilter,
        // and Any passes every folder.
        var eligibleFolders = _monitoredFolders.Where(folder =>
            request.Data.OriginFilter == AssetOriginFilter.Any ||
            (folder.Origin & request.Data.OriginFilter) != 0);

        return eligibleFolders.Select(folder =>
        {
            // The clone is read only for the quota choice; the returned record is built from
            // folder itself.
            var folderCopy = (MonitoredFolder)folder.Clone();

            var account = Context.Services.CloudDataService.GetAccountByPath(folder.Path);
            // The URL comes from the first display root equal to the folder's account; no match
            // gives null for both URL fields.
            var folderUrl = accountRoots?.FirstOrDefault(root => Equals(root, account))?.Subject.FolderUrl;

            // Folders without a Provider report their Size as DiskQuotaBytes, while others keep
            // their own quota; Errors are replaced by the verifier's result for the account.
            return folder with
            {
                DiskQuotaBytes = folderCopy.Provider == null ? folderCopy.Size : folderCopy.DiskQuotaBytes,
                FolderUrl = folderUrl,
                FolderUrlMobile = folderUrl,
                Errors = Context.Services.UtilityService.ErrorIntegrityVerifier.VerifyErrors(account, folder.Errors)
                    .ToList()
            };
        }).ToList();
    }

    /// <summary>
    /// Reads one folder from the cloud data store and overlays cached icon and provider storage
    /// figures; returns null when the query finds none.
    /// </summary>
    private async Task<MonitoredFolder?> ExecuteGetFolderAsync(IServiceRequest<FileInfoRequest> request)
    {
        MonitoredFolder? folder;

        using (var cloudDataAccess = GetCloudDataContext())
        {
            folder = (await cloudDataAccess.QueryLazyAsync(GetMonitoredFolderQuery())).FirstOrDefault();
        }


        if (folder == null) return null;

        try
        {
            // If verification throws, the error is logged and the folder keeps the errors it was
            // loaded with.
            folder.Errors = Context.Services.UtilityService.ErrorIntegrityVerifier.VerifyErrors(
                Context.Services.CloudDataService.GetAccountByPath(folder.Path), folder.Errors).ToList();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Unable to calculate folder errors.");
        }

        // The icon lookup uses exact == path equality, unlike the provider lookup below, which
        // uses Context.IO.PathComparer.
        if (Context.Config.RootModel.DisplayResourceCache.FirstOrDefault(m => m.Path == folder.Path) is { } cachedInfo)
        {
            folder.IconUrl = cachedInfo.IconUrl;
        }

        if (Context.Config.RootModel.CloudProviderCollection.FirstOrDefault(provider =>
                Context.IO.PathComparer.Equals(provider.Path, folder.Path)) is
            { } cloudProvider)
        {
            // The used figure falls back to TotalFileBytes only when all three storage figures are
            // null and TotalFileBytes has a value. For example, three nulls with TotalFileBytes
            // 5000 give used 5000, while free and total stay null. This writes into the configured
            // provider itself, so later reads see it too.
            if (cloudProvider.UserStorageFreeBytes == null &&
                cloudProvider.UserStorageUsedBytes == null &&
                cloudProvider.UserStorageTotalBytes == null && cloudProvider.TotalFileBytes is { } totalFileCount)
            {
                cloudProvider.UserStorageUsedBytes = totalFileCount;
            }

            // All six figures are copied as they stand on the provider, nulls included.
            folder.UserStorageFreeBytes = cloudProvider.UserStorageFreeBytes;
            folder.UserStorageUsedBytes = cloudProvider.UserStorageUsedBytes;
            folder.UserStorageTotalBytes = cloudProvider.UserStorageTotalBytes;
            folder.UserStorageFreeBytesRaw = cloudProvider.UserStorageFreeBytesRaw;
            folder.UserStorageUsedBytesRaw = cloudProvider.UserStorageUsedBytesRaw;
            folder.UserStorageTotalBytesRaw = cloudProvider.UserStorageTotalBytesRaw;
        }

        // The access token is cleared on the object handed back to the caller.
        folder.CloudAccessToken = null;

        // With DiskQuotaBytesReCalc set, the result of CreateValidatedMonitoredFolder is returned
        // in place of the loaded folder.
        return request.Data.DiskQuotaBytesReCalc ? CreateValidatedMonitoredFolder(folder) : folder;
    }
}
