/*
 * Registers folders for backup and removes folders that are no longer listed, working through the
 * injected folder backup service. AddMonitoredFoldersAsync builds an add request for each existing
 * directory and hands it to PostAsync, which wraps it in a service request from the context's
 * message factory. CkeckMonitoredFoldersAsync starts the service, reads every root folder and
 * removes those whose path is absent from the given list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.FolderBackup.Components;

public class ActivityAutomatizationManager : ComponentBase<IFolderBackupContext>, IActivityAutomatizationManager
{
    private readonly IFolderBackupService _folderBackupService;
    private readonly ILogger<ActivityAutomatizationManager> _logger;

    public ActivityAutomatizationManager(
        ILifetimeScope lifetimeScope,
        ILogger<ActivityAutomatizationManager> logger,
        IFolderBackupService folderBackupService
    ) : base(lifetimeScope)
    {
        _folderBackupService = folderBackupService;
        _logger = logger;
    }

    /// <summary>
    /// Overwrites Origin with LocalService and SynchronizationStartType with Standard whatever the
    /// caller set, so the Manual start type from AddMonitoredFoldersAsync is replaced before
    /// sending. The response is checked with ThrowIfFailed before its Data is returned.
    /// </summary>
    private async Task<Folder> PostAsync(AddFolderRequest request)
    {
        request.Origin = AssetOrigin.LocalService;
        request.SynchronizationStartType = ActivityFireType.Standard;
        var apiRequest = _folderBackupService.Context.MessageFactory.CreateServiceRequest(this, request);
        var response = await _folderBackupService.AddAsync(apiRequest);
        response.ThrowIfFailed("Invalid response!");
        return response.Data;
    }

    /// <summary>
    /// Returns true for an empty list or when every existing folder was added, because missing
    /// directories are only logged and skipped. The first failed add stops the loop and returns
    /// false, and folders added before it stay in place.
    /// </summary>
    public async Task<bool> AddMonitoredFoldersAsync(List<string> folders)
    {
        foreach (var folderPath in folders)
        {
            if (!Directory.Exists(folderPath))
            {
                _logger.LogWarning("Folder does not exist. directory: {folderPath}", folderPath);
                continue;
            }

            try
            {
                var request = new AddFolderRequest
                {
                    IsKnownFolder = false,
                    IsPolicyFolder = false,
                    KnownFolderName = "",
                    Origin = AssetOrigin.LocalService,
                    Path = folderPath,
                    SynchronizationStartType = ActivityFireType.Manual
                };
                await PostAsync(request);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Folder syncranization error. directory: {folderPath}", folderPath);
                return false;
            }
        }

        return true;
    }

    public async Task CkeckMonitoredFoldersAsync(List<string> folders)
    {
        await _folderBackupService.StartAsync(_folderBackupService.Context.MessageFactory.CreateServiceRequest(this));

        var rootRequest = _folderBackupService.Context.MessageFactory.CreateServiceRequest(this,
            _folderBackupService.Context.MessageFactory.CreateRootFoldersQuery(AssetOriginFilter.Any));
        // Root folders of any origin are fetched, so a folder from any origin is removed if its
        // path is not in the list.
        var all = await _folderBackupService.GetRootFoldersAsync(rootRequest);
        all.ThrowIfFailed("Invalid response!");
        // Paths are compared with exact, case-sensitive string equality, so a listed path that
        // differs only in case or by a trailing separator still counts as deleted. For example,
        // the list ["D:\Docs"] against service folders D:\Docs and D:\Temp selects only D:\Temp.
        var deletedFolders = all.Data.Where(folder => !folders.Any(p => p == folder.Path))
            .Select(x => x)
            .ToList();

        _logger.LogInformation("{deletedFolders.Count} deleted folders found in config file.", deletedFolders.Count);
        foreach (var folder in deletedFolders)
        {
            // A failed removal is logged and the loop continues with the next folder, whereas the
            // add path stops at its first error.
            try
            {
                var removeRequest = _folderBackupService.Context.MessageFactory.CreateServiceRequest(this,
                    _folderBackupService.Context.ObjectFactory.CreateRemoveFolderRequest(folder.Id,
                        false, true));
                (await _folderBackupService.RemoveAsync(removeRequest)).ThrowIfFailed("Invalid response!");
                _logger.LogInformation("Monitored folder deleted successfully. path : {folderPath} , id : {folderId} ",
                    folder.Path, folder.Id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Monitored folder deleted error. path: {BackupFolderPath} , id: {Id}", folder.Path,
                    folder.Id);
            }
        }
    }
}
