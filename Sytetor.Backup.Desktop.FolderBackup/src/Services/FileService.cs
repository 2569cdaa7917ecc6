/*
 * Exposes file operations as service calls: downloading a stored version, paging files, listing
 * versions and reverting. Each method unwraps request.Data, awaits the matching file manager call
 * and wraps the result in a response built by Context.MessageFactory. Only the revert call turns a
 * failure into a response. In the other calls, an exception from the manager propagates to the
 * caller.
 */
using Autofac;
using AutoMapper;
using Sytetor.Backup.Desktop.FolderBackup.Components;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.FolderBackup.Services;

public class FileService : ServiceBase<IFolderBackupContext>, IFileService
{
    private readonly IDataEntityRepository<File, long> _fileRepo;
    private readonly IFileManager _fileManager;

    public FileService(
        ILifetimeScope lifetimeScope,
        IDataEntityRepository<File, long> fileRepo,
        IFileManager fileManager)
        : base(lifetimeScope)
    {
        _fileRepo = fileRepo;
        _fileManager = fileManager;
    }

    public async Task<IServiceResponse<bool>> DownloadVersionAsync(IServiceRequest<DownloadVersionRequest> request)
    {
        DownloadVersionRequest downloadVersionRequest = request.Data;
        // The response is true whenever this awaited call returns, so a failed download reaches
        // the caller as an exception and never as false.
        await _fileManager.DownloadVersionAsync(downloadVersionRequest.FileId, downloadVersionRequest.VersionNumber,downloadVersionRequest.Destination);
        return Context.MessageFactory.CreateServiceResponse(this, true);
    }

    public async Task<IServiceResponse<PaginationResponse<File>>> GetFilesAsync(IServiceRequest<FilesRequest> request)
    {
        // The pagination request and the deleted flag are forwarded unchanged, so the manager does
        // the paging and filtering, not this method.
        PaginationResponse<File> files = await _fileManager.GetFiles(request.Data.PaginationRequest,request.Data.IsDeleted);
        return Context.MessageFactory.CreateServiceResponse(this, files);
    }

    public async Task<IServiceResponse<IEnumerable<FileVersion>>> GetVersionsAsync(IServiceRequest<long> request)
    {
        // Request.Data is the file id, passed straight to the manager; no check is made here that
        // the file exists.
        IEnumerable<FileVersion> versions= await _fileManager.GetVersionsAsync(request.Data);
        return Context.MessageFactory.CreateServiceResponse(this, versions);
    }

    public async Task<IServiceResponse<bool>> RevertFileAsync(IServiceRequest<RevertFileRequest> request)
    {
        RevertFileRequest revertRequest = request.Data;
        try
        {
            // Any exception from this call is caught below and returned as a false response.
            // Callers must therefore check the result instead of catching.
            await _fileManager.RevertFileAsync(revertRequest.FileId,revertRequest.VersionNumber);
            return Context.MessageFactory.CreateServiceResponse(this, true);
        }
        catch (System.Exception exc)
        {
            var componentException = Context.MessageFactory.CreateComponentException(this, exc.Message, exc);
            return Context.MessageFactory.CreateServiceResponse(this, false, componentException);
        }
    }
}
