using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading.Tasks.Dataflow;
using Autofac;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.FolderBackup.Components.FileSystem;
using Sytetor.Backup.Desktop.FolderBackup.Configurations;
using Sytetor.Backup.Desktop.FolderBackup.V2;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;
using TopicKeyStore = Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;
using DownloadVersionRequest = Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models.DownloadVersionRequest;

namespace Sytetor.Backup.Desktop.FolderBackup.Components;

public partial class FileManager : ComponentBase<IFolderBackupContext>, IFileManager,
    IExceptionProcessor<File>
{
    private readonly Func<IDataEntityRepository<File, long>> _fileRepositoryFactory;
    private readonly Func<IDataEntityRepository<Folder, long>> _folderRepositoryFactory;
    private readonly IDataEntityRepository<File, long> _fileRepository;
    private readonly IDataEntityRepository<FileHistory, long> _fileHistoryRepository;
    private readonly IDataEntityRepository<Folder, long> _folderRepository;

    private readonly IFileApiClient _fileApi;
    private readonly IFolderApiClient _folderApi;
    private readonly IFileVersionApiClient _versionApi;
    private readonly IVersionManagementService _vmService;
    private readonly IFileUploadService _fileUploadService;
    private readonly IFileFilter _fileFilter;
    private readonly IFileEventBlockingConfiguration _fileEventBlockingConfiguration;

    private readonly ActionBlock<RWFeedEvent> _deleteQueue;

    private readonly string _rwFeed = TopicKeyStore.RWDetectionTopic.RWFeed.ToString();

    private IFolderManagerV2 _folderManager;
    
    public FileManager(ILifetimeScope lifetimeScope,
        Func<IDataEntityRepository<File, long>> fileRepositoryFactory,
            Func<IDataEntityRepository<Folder, long>> folderRepositoryFactory,
            IDataEntityRepository<File, long> fileRepository,
        IDataEntityRepository<FileHistory, long> fileHistoryRepository,
            IDataEntityRepository<Folder, long> folderRepository,
            IFileApiClient fileApi, IFolderApiClient folderApi,
            IFileVersionApiClient versionApi,
            IVersionManagementService vmService,
            IFileUploadService fileUploadService,
            IFileFilter fileFilter,
            IFileEventBlockingConfiguration fileEventBlockingConfiguration) : base(lifetimeScope)
    {
        _fileRepository = fileRepository;
        _folderRepository = folderRepository;
        _fileApi = fileApi;
        _folderApi = folderApi;
        _versionApi = versionApi;
        _vmService = vmService;
        _fileUploadService = fileUploadService;
        _fileFilter = fileFilter;
        _fileEventBlockingConfiguration = fileEventBlockingConfiguration;
        _fileHistoryRepository = fileHistoryRepository;
        _fileRepositoryFactory = fileRepositoryFactory;
        _folderRepositoryFactory = folderRepositoryFactory;
        _deleteQueue = new ActionBlock<RWFeedEvent>(HandleDeleteAsync,
            new ExecutionDataflowBlockOptions
            {
                MaxDegreeOfParallelism = 10
            });
    }

    public async Task<GetVersionReadyEvent> AddAsync(File file, CancellationToken ct = default)
        => await CreateUploadVersionAsync(file, false, true, ct);

    public async Task<GetVersionReadyEvent> UpdateAsync(File file, CancellationToken ct = default)
        => await CreateUploadVersionAsync(file, true, true, ct);
    
    public async Task<GetVersionReadyEvent> CreateUploadVersionAsync(File file, bool createVersion, bool publishEvent,
        CancellationToken ct = default)
    {
#if !ENABLE_FILE_UPLOAD
        Logger.LogInformation($"Upload is disabled for {file.Path}");
        return new GetVersionReadyEvent
        {
            Versioned = false
        };
#endif
        return await CreateGetVersionReadyEventAsync(file, createVersion, ct, publishEvent);
    }
    

    public async Task DeleteAsync(File file, bool enforceLocalHardDelete = false, CancellationToken ct = default)
    {
        try
        {
            await _fileUploadService.CancelUploadAsync(
                Context.MessageFactory.CreateServiceRequest(this, file.Id));
        }
        catch (Exception ex)
        {
            // Upload cancellation failed. Ignore
        }
        
        try
        {
            if (file.CloudId.HasValue && !file.DeletedAt.HasValue &&
                file.ManagedType is ManagedFileSystemEntryType.Backup or ManagedFileSystemEntryType.MonitoredChild &&
                !file.Path.IsIgnoredFile())
            {
                var deleted = await _fileApi.DeleteFileAsync(file, file.CloudId.Value);

                if (deleted)
                    Logger.LogInformation("Cloud file deleted: {file}", file);
                else
                {
                    Logger.LogInformation("Cloud file delete failed! File: {file}", file);
                    return;
                }
            }

            await DeleteFromLocalAsync(file, enforceLocalHardDelete, ct);
        }
        catch (ActivityException ex)
        {
            await ProcessActivityExceptionAsync(ex.AttachSubject(file));
        }
        catch (Exception e)
        {
            Logger.LogError(e, "File delete failed! File: {BackupFile}", file);
        }
    }

    public async Task DeleteFromLocalAsync(File file, bool enforceHardDelete = false, CancellationToken ct = default)
    {
        try
        {
            if (enforceHardDelete || !file.CloudId.HasValue || !file.SynchedAt.HasValue)
            {
                await _fileRepository.DeleteAsync(file);
                Logger.LogDebug("File deleted locally: {file}", file);
                return;
            }

            file.DeletedAt ??= DateTime.Now;
            await _fileRepository.UpdateAsync(file);
            Logger.LogDebug("File marked as deleted locally: {file}", file);
        }
        catch (Exception e)
        {
            Logger.LogError(e, "File delete locally failed! File: {BackupFile}", file);
        }
    }

    public async Task DownloadVersionAsync(File file, int versionNumber, string destination,
        CancellationToken ct = default)
    {
        if (file.DeletedAt.HasValue)
        {
            if (file.Path.Equals(destination) || string.IsNullOrEmpty(destination))
            {
                await _fileApi.RestoreFileAsync(file, file.CloudId.Value);
                file.DeletedAt = null;
                file = await _fileRepository.UpdateAsync(file);
            }
        }

        var downloadVersionRequest = new DownloadVersionRequest
        {
            File = file,
            VersionNumber = versionNumber,
            Destination = destination
        };

        var downloadVersionServiceRequest = Context.MessageFactory.CreateServiceRequest(this, downloadVersionRequest);
        
        await _vmService.DownloadVersionAsync(downloadVersionServiceRequest);
    }

    public async Task DownloadVersionAsync(long fileId, int versionNumber, string destination,
        CancellationToken ct = default)
    {
        var file = await _fileRepository.GetAsync(fileId);

        if (string.IsNullOrWhiteSpace(Path.GetExtension(destination))) 
            destination += file.Extension;

        await DownloadVersionAsync(file, versionNumber, destination, ct);
    }

    public async Task<PaginationResponse<File>> GetFiles(PaginationRequest paginationRequest, bool isDeleted = false)
    {
        return await GetPageAsync(paginationRequest, isDeleted);
    }

    public async Task<IEnumerable<FileVersion>> GetVersionsAsync(File file, CancellationToken ct = default)
    {
        if (!file.CloudId.HasValue)
            return new List<FileVersion>();

        var versions = await _fileApi.GetFileVersionsAsync(file, file.CloudId ?? -1);

        Logger.LogDebug("getting file({fileName} versions. Unfiltered version count: {versionsCount})",
            file.Name, versions.Count());

        var res = !file.DeletedAt.HasValue ? versions.Where(v => v.StatusId == 2).Select(v => Context.ObjectFactory.CreateFileVersion(v)) : versions.Where(v => v.StatusId == 5).Select(v => Context.ObjectFactory.CreateFileVersion(v));

        Logger.LogDebug("{deleteAt}", !file.DeletedAt.HasValue);

        Logger.LogDebug("getting file({fileName} versions. Filtered version count: {resCount})", file.Name,
            res.Count());

        return res;
    }

    public async Task<IEnumerable<FileVersion>> GetVersionsAsync(long fileId, CancellationToken ct = default)
    {
        var file = await _fileRepository.GetAsync(fileId);

        return await GetVersionsAsync(file, ct);
    }

    public async Task HandleChangeAsync(FileSystemChangeEvent arg, CancellationToken ct = default)
    {
        // Ransomware detection hears of a file created or renamed into the folder as a creation,
        // and of a deleted one (through the delete queue) as a deletion.
        var rwEvent = new RWFeedEvent { IsDeleted = arg.ChangeType is FileSystemChangeTypes.Deleted, Path = arg.Path };
        if (arg.ChangeType is FileSystemChangeTypes.Created or FileSystemChangeTypes.Renamed && System.IO.File.Exists(arg.Path))
            await Context.Publisher.PublishAsync(rwEvent, _rwFeed);

        // A known file that changed is versioned again; what is gone goes to the delete queue.
        if (arg.ChangeType is not FileSystemChangeTypes.Deleted && System.IO.File.Exists(arg.Path) &&
            await _fileRepository.FirstOrDefaultAsync(f => f.Path == arg.Path && f.DeletedAt == null) is { } file)
        {
            file.ChangeDetectedBy = FilesystemChangeDetectionSource.FilesystemModifyEvent;
            await CreateUploadVersionAsync(file, file.SynchedAt != null, true, ct);
            return;
        }

        // A file created under a known folder is taken into the index and backed up.
        var parentPath = Path.GetDirectoryName(arg.Path);
        if (arg.ChangeType is FileSystemChangeTypes.Created && System.IO.File.Exists(arg.Path) &&
            await _folderRepository.FirstOrDefaultAsync(f => f.Path == parentPath && f.DeletedAt == null) is { } parent)
        {
            var created = Context.ObjectFactory.CreateFile(arg.Path);
            created.ParentId = parent.Id;
            created.MonitoredFolderId = parent.MonitoredFolderId ?? parent.Id;
            created.ChangeDetectedBy = FilesystemChangeDetectionSource.FilesystemCreateEvent;
            await AddAsync(created, ct);
            return;
        }

        await _deleteQueue.SendAsync(rwEvent, ct);
    }

    private async Task HandleDeleteAsync(RWFeedEvent rwFeedEvent)
    {
        try
        {
            var current = await _fileRepository.FirstOrDefaultAsync(f => f.Path == rwFeedEvent.Path);
            if (current is null)
                return;

            await DeleteAsync(current);

            await Context.Publisher.PublishAsync(rwFeedEvent, _rwFeed);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error deleting {BackupFilePath} file!", rwFeedEvent.Path);
        }
    }

    public async Task<File> RestoreAsync(File file, CancellationToken ct = default)
    {
        try
        {
            await _fileApi.RestoreFileAsync(file, file.CloudId.Value);
            Logger.LogDebug("Cloud file restored: '{file}'", file);

            file.MarkAsNotEnsured();
            file.Restored = true;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Restore failed for file: '{BackupFile}'", file);
        }
        
        return file;
    }

    public async Task<File> RestoreVersionAsync(File file, FileVersionInfo version)
    {
        try
        {
            await _versionApi.RestoreFileVersionAsync(file, version.Id);
        }
        catch (Exception ex)
        {
            // If restore is in progress of creating the version, after creating the version the said restore finishes the job,
            // so do not log the exception.
            if (ex is ActivityException actEx && actEx.Message == "Version Not Found")
            {
                return file;
            }
            Logger.LogError(ex, "Restore failed for file version: '{BackupFile}', {BackupFileVersion}", file, version);
        }
        
        return file;
    }
}
