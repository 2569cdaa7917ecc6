/*
 * Reconciles the folders stored in the repository with the policy folder list returned by
 * _folderManager, unless a personal config flag turns this off. Stored folders are loaded if they
 * are flagged as policy folders or have tracked entities. They are then split into three groups:
 * cloud folders to add, stored policy folders to remove or demote, and matched folders to refresh.
 * New known-folder policy folders are also added to every non-deleted known user profile. Any
 * exception is logged and swallowed, so changes written before the failure stay in place.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Utility.Comparers;
using System;
using System.Linq;
using System.Threading.Tasks;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;

namespace Sytetor.Backup.Desktop.FolderBackup.V2
{
    public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
    {
        private async Task SyncPolicyFoldersAsync(bool useNewMethodology = false)
        {
            // When the runtime has this personal config, the whole sync is skipped and nothing is
            // logged.
            if (!this.Context.Runtime.HasPersonalConfig("IGNORE_POLICY_FOLDERS_BACKUP=1"))
            {
                try
                {
                    var pathComparer = new FilesystemEntryPathComparer();
                    var cloudPolicyFolders = (await _folderManager.GetPolicyFolders(useNewMethodology)).ToList();
                    var cloudPolicyFolderPaths = cloudPolicyFolders.Select(policyFolder => policyFolder.Path).ToHashSet(pathComparer);

                    var existingPolicyFolders = (await _folderRepositoryFactory.ScopeAsync(async (repo) =>
                    {
                        // TrackedEntities is included because the predicate reads it. Folders that
                        // have tracked entities but are not flagged as policy folders are loaded
                        // too, so they can be promoted later if the cloud list names their path.
                        return (await repo.QueryAsync(item => item.IsPolicyFolder || (item.TrackedEntities != null && item.TrackedEntities.Count != 0), new string[] { "TrackedEntities" }, useNoLock: false));
                    })).ToList();

                    // A cloud folder counts as new only when no stored folder matches its path
                    // under pathComparer. Each cloud folder scans the whole stored list.
                    var remainingPolicyFolders = (from folder in cloudPolicyFolders
                                                  where
                                                  !existingPolicyFolders.Any(item => pathComparer.Equals(item.Path, folder.Path))
                                                  select folder).ToList();

                    // A loaded policy folder missing from the policy list is treated as removed;
                    // one loaded only for its tracked entities is left alone.
                    var removedPolcyFolders = (from folder in existingPolicyFolders
                                               where
                                               folder.IsPolicyFolder &&
                                               false == cloudPolicyFolders.Any(item => pathComparer.Equals(item.Path, folder.Path))
                                               select folder).ToList();

                    // Removed folders are taken out here so the final refresh loop only sees
                    // folders that are still listed or are loaded only for their tracked entities.
                    existingPolicyFolders = existingPolicyFolders.Except(removedPolcyFolders).ToList();

                    foreach (var removedPolicyFolder in removedPolcyFolders)
                    {
                        // A MonitoredChild folder is removed through RemoveAsync. Any other
                        // managed type keeps its record and only loses the policy flag.
                        if (removedPolicyFolder.ManagedType == ManagedFileSystemEntryType.MonitoredChild)
                        {
                            Logger.LogDebug("Auto-removing policy folder: {removedPolicyFolder}|IsKnownFolder:{removedPolicyFolderIsKnownFolder}", removedPolicyFolder, removedPolicyFolder.IsKnownFolder);

                            var request = this.Context.ObjectFactory.CreateRemoveFolderRequest(
                                removedPolicyFolder.Id, true, true
                            );

                            await this.RemoveAsync(this.Context.MessageFactory.CreateServiceRequest(this, request));
                        }
                        else
                        {
                            Logger.LogDebug("Auto-demarking as policy folder: {removedPolicyFolder}|IsKnownFolder:{removedPolicyFolderIsKnownFolder}", removedPolicyFolder, removedPolicyFolder.IsKnownFolder);
                            // The demotion is saved through _folderRepo, not through the scoped
                            // repository used for the query above.
                            removedPolicyFolder.IsPolicyFolder = false;
                            await this._folderRepo.UpdateAsync(removedPolicyFolder);
                        }


                    }

                    // Profiles are loaded once, before the add loop. Every added known folder is
                    // appended to this same in-memory list, and the whole list is written back
                    // after each such add.
                    var users = await _knownUserProfileRepository.QueryAsync(item => item.DeletedAt == null);

                    foreach (var newPolicyFolder in remainingPolicyFolders)
                    {
                        Logger.LogDebug("Auto-adding policy folder: {newPolicyFolder}|IsKnownFolder:{newPolicyFolderIsKnownFolder}", newPolicyFolder, newPolicyFolder.IsKnownFolder);

                        var request = this.Context.ObjectFactory.CreateAddFolderRequest(
                            folderPath: newPolicyFolder.Path,
                            folderName: newPolicyFolder.Name ?? String.Empty,
                            assetOrigin: Sytetor.Backup.Desktop.Interoperability.Base.Audit.AssetOrigin.Cloud,
                            isKnownFolder: newPolicyFolder.IsKnownFolder,
                            knownFolderPath: newPolicyFolder.KnownFolderPath,
                            isPolicyFolder: true,
                            activityOutputType: ActivityFireType.Background
                        );

                        // A failed add is not retried here and leaves the profiles untouched. Only
                        // the result's IsSuccessful flag is checked.
                        var res = await this.AddAsync(this.Context.MessageFactory.CreateServiceRequest(this, request));

                        if (res.IsSuccessful && newPolicyFolder.IsKnownFolder)
                        {
                            users.ForEach((item) =>
                            {
                                // The cloud policy folder object itself is appended to each
                                // profile, not a record returned by AddAsync.
                                item.AutoBackupFolders.Add(newPolicyFolder);


                            });

                            await this._knownUserProfileRepository.UpdateRangeAsync(users);
                        }
                    }

                    foreach (var existingPolicyFolder in existingPolicyFolders)
                    {
                        // This match uses the same path comparer as above, so a path that differs
                        // only in a way the comparer ignores still finds its match.
                        var match = cloudPolicyFolders.FirstOrDefault(i => pathComparer.Equals(i.Path, existingPolicyFolder.Path));

                        if (match != null)
                        {
                            // A write happens only when something differs. For example, a folder
                            // loaded only for its tracked entities (IsPolicyFolder false) that the
                            // cloud now lists is promoted here. An already flagged folder is
                            // rewritten only if its known-folder status changed.
                            if (existingPolicyFolder.IsPolicyFolder == false || existingPolicyFolder.IsKnownFolder != match.IsKnownFolder)
                            {
                                //UPDATE EXISTING POLICY FOLDER
                                existingPolicyFolder.IsPolicyFolder = true;
                                existingPolicyFolder.IsKnownFolder = match.IsKnownFolder;
                                await this._folderRepo.UpdateAsync(existingPolicyFolder);
                            }
                        }
                    }
                }
                catch (Exception err)
                {
                    // A failure stops the sync at whatever step it reached. Folders already added,
                    // removed or updated are not rolled back.
                    this.Logger.LogError(err, "Policy folder sync failed!");
                }
            }
        }
    }
}
