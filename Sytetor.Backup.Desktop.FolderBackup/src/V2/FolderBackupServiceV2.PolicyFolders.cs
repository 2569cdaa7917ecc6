/*
 * Reconciles the locally stored policy folders with the policy folders returned by the folder
 * manager. HandlePolicyFolders loads both lists. It removes or un-flags local entries whose path
 * the cloud list no longer contains, and adds cloud folders whose Id has no local match. It then
 * brings the policy and known-folder flags of the remaining local entries in line with the cloud
 * data. Any exception is logged and swallowed, so callers never see a failure.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Utility.Comparers;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;

namespace Sytetor.Backup.Desktop.FolderBackup.V2;

public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
{
    public async Task HandlePolicyFolders(bool useNewMethodology = true)
    {
        // A personal config entry turns the whole sync off.
        if (Context.Runtime.HasPersonalConfig("IGNORE_POLICY_FOLDERS_BACKUP=1")) return;

        try
        {

            var pathComparer = new FilesystemEntryPathComparer();
            var cloudPolicyFolders = (await _folderManager.GetPolicyFolders(useNewMethodology)).ToList();
            // Built with pathComparer, so the removal check below matches paths by that comparer
            // rather than by plain string equality.
            var cloudPolicyFolderPaths = cloudPolicyFolders.Select(policyFolder => policyFolder.Path).ToHashSet(pathComparer);

            var existingPolicyFolders = (await _folderRepositoryFactory.ScopeAsync(async repo =>
                (await repo.QueryAsync(folder => folder.IsPolicyFolder == true))
                .ToList()
            )).ToList();

            // Paths are matched with the path comparer.
            var policyFoldersToRemove = existingPolicyFolders
                .Where(folder => cloudPolicyFolderPaths.Contains(folder.Path) == false)
                .ToList();

            // Additions are matched by Id, not by path, so the add and remove sets are not mirror
            // images of each other.
            var policyFoldersToAdd = cloudPolicyFolders
                .Where(cloudPolicyFolder => existingPolicyFolders.Any(existingPolicyFolder => existingPolicyFolder.Id == cloudPolicyFolder.Id) == false)
                .ToList();

            // Drops the entries queued for removal so the final loop only revisits folders that
            // stay tracked.
            existingPolicyFolders = existingPolicyFolders.Except(policyFoldersToRemove).ToList();

            foreach (var removedPolicyFolder in policyFoldersToRemove)
            {
                // MonitoredChild entries are removed entirely through the service's RemoveAsync
                // path. Any other type stays tracked and only loses its policy flag.
                if (removedPolicyFolder.ManagedType == ManagedFileSystemEntryType.MonitoredChild)
                {
                    Logger.LogDebug(
                        "Auto-removing policy folder: {removedPolicyFolder}|IsKnownFolder:{removedPolicyFolderIsKnownFolder}",
                        removedPolicyFolder, removedPolicyFolder.IsKnownFolder);
                    var removeFolderRequest =
                        Context.ObjectFactory.CreateRemoveFolderRequest(removedPolicyFolder.Id);
                    await RemoveAsync(
                        Context.MessageFactory.CreateServiceRequest(this, removeFolderRequest)
                    );
                }
                else
                {
                    Logger.LogDebug(
                        "Auto-demarking as policy folder: {removedPolicyFolder}|IsKnownFolder:{removedPolicyFolderIsKnownFolder}",
                        removedPolicyFolder, removedPolicyFolder.IsKnownFolder);
                    removedPolicyFolder.IsPolicyFolder = false;
                    await _folderRepo.UpdateAsync(removedPolicyFolder);
                }
            }

            // Profiles that are not soft-deleted are loaded once, before any folder is added, and
            // the same list is reused for every known folder.
            var knownUserProfiles =
                await _knownUserProfileRepository.QueryAsync(item => item.DeletedAt == null);

            foreach (var newPolicyFolder in policyFoldersToAdd)
            {
                Logger.LogDebug("Auto-adding policy folder: {newPolicyFolder}|IsKnownFolder:{newPolicyFolderIsKnownFolder}",
                    newPolicyFolder, newPolicyFolder.IsKnownFolder);
                var addFolderRequest = Context.ObjectFactory.CreateAddFolderRequest(
                    newPolicyFolder.Path, newPolicyFolder.Name ?? string.Empty,
                    AssetOrigin.Cloud, newPolicyFolder.IsKnownFolder, newPolicyFolder.KnownFolderPath,
                    true, ActivityFireType.Standard);
                var message = Context.MessageFactory.CreateServiceRequest(this, addFolderRequest);
                var res = await AddAsync(message);

                // A failed add is neither retried nor reported further. Each successful
                // known-folder add writes the whole preloaded profile list back again.
                if (res.IsSuccessful && newPolicyFolder.IsKnownFolder)
                {
                    await _knownUserProfileRepository.UpdateRangeAsync(knownUserProfiles);
                }
            }

            foreach (var existingPolicyFolder in existingPolicyFolders)
            {
                // Uses plain == on paths, not pathComparer. An entry kept by the comparer but
                // without an exact path match in the cloud list is skipped.
                var newPolicyFolder =
                    cloudPolicyFolders.FirstOrDefault(policyFolder => policyFolder.Path == existingPolicyFolder.Path);

                if (newPolicyFolder == null) continue;

                // Writes only when something changed, for example an entry with IsPolicyFolder
                // true but a different IsKnownFolder value, or one whose flag is null or false.
                if (existingPolicyFolder.IsPolicyFolder == true && existingPolicyFolder.IsKnownFolder == newPolicyFolder.IsKnownFolder)
                {
                    continue;
                }

                existingPolicyFolder.IsPolicyFolder = true;
                existingPolicyFolder.IsKnownFolder = newPolicyFolder.IsKnownFolder;
                await _folderRepo.UpdateAsync(existingPolicyFolder);
            }

        }
        catch (Exception ex)
        {
            // Steps already persisted before an exception are not rolled back, so a failure can
            // leave the sync partly applied.
            Logger.LogError(ex, "Policy folder sync failed!");
        }
    }
}
