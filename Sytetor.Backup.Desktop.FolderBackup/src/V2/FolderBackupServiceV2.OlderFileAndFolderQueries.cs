/*
 * Answers read-only queries for the folder backup service: the monitored folders, the files and
 * folders for a given long value, a filtered page of files, and the restore tasks. Each method
 * fetches its data from a scoped folder repository, from _folderManager or from _restoreManager,
 * then wraps the result with Context.MessageFactory in a service response tied to this service.
 * The folder and file queries pass the token of the class's shared CancellationTokenSource on to
 * their data source.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.FolderBackup.V2;

#region Fields

public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>,
    IFolderBackupService
{

    #region Methods

    #region Get

    public async Task<IServiceResponse<IEnumerable<MonitoredFolder>>> GetFoldersAsync()
    {
        var MonitoredFolders = new List<MonitoredFolder>();
        // Reads every stored folder inside a repository scope opened by _folderRepositoryFactory,
        // and returns the result out of the callback for mapping.
        var folders = await _folderRepositoryFactory.ScopeAsync(async repository =>
            {
                return await repository.GetAllAsync(CancellationTokenSource.Token);
            });

        // Each stored folder becomes exactly one MonitoredFolder, in the order the repository
        // returned them. If no folders come back, the response carries an empty sequence.
        foreach (var folder in folders) {
            var MonitoredFolder = Context.ObjectFactory.CreateMonitoredFolder(folder);
            MonitoredFolders.Add(MonitoredFolder);
        }

        var response = Context.MessageFactory.CreateServiceResponse(this, MonitoredFolders.AsEnumerable());
        return response;
    }

    public async Task<IServiceResponse<IEnumerable<File>>> GetFilesAsync(IServiceRequest<long> request)
    {
        // request.Data is handed to _folderManager unchanged, together with false, and the
        // returned files are wrapped as they are.
        var files = await _folderManager.GetFilesAsync(request.Data, false, CancellationTokenSource.Token);
        var reponse = Context.MessageFactory.CreateServiceResponse(this, files);
        return reponse;
    }

    public async Task<IServiceResponse<PaginationResponse<File>>> GetFilesAsync(IServiceRequest<FilterRequest> request)
    {
        // Filtering and paging are done by _folderManager; this overload only forwards the
        // FilterRequest and wraps the PaginationResponse it gets back.
        var response = await _folderManager.GetFilteredFilesAsync(request.Data, CancellationTokenSource.Token);
        var reponse = Context.MessageFactory.CreateServiceResponse(this, response);
        return reponse;
    }

    public async Task<IServiceResponse<IEnumerable<Folder>>> GetFoldersAsync(IServiceRequest<long> request)
    {
        var folders = await _folderManager.GetFoldersAsync(request.Data, false, CancellationTokenSource.Token);
        var reponse = Context.MessageFactory.CreateServiceResponse(this, folders);
        return reponse;
    }

    public async Task<IServiceResponse<IEnumerable<RestoreTask>>> GetTasksAsync()
    {
        // Unlike the other queries, this call to _restoreManager is given no cancellation token.
        var tasks = await _restoreManager.GetTasksAsync();
        var reponses = Context.MessageFactory.CreateServiceResponse(this, tasks);
        return reponses;
    }

    #endregion

    #endregion

}

#endregion
