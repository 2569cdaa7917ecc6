using Sytetor.Backup.Desktop.FileSystem.Engine;
using Sytetor.Backup.Desktop.FileSystem.Exceptions;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Event;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Engine;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.EventArguments;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;

namespace Sytetor.Backup.Desktop.FileSystem.Service;

/// <summary>
///     Represents cloud related operations of the filesystem
/// </summary>
public partial class FileSystemCloudService : ServiceBase<IFileSystemContext>, IFileSystemCloudService,
    IExceptionProcessor<EmailBackupProfile>
{
    /// <summary>
    ///     Downloads the src file and returns FileInfo
    /// </summary>
    /// <param name="request">File to download, must be a valid cloud backup file</param>
    /// <returns>FileInfo of the cloudfile or an error message if it does not exist or it could not be downloaded</returns>
    /// <exception cref="FileSystemComponentException">File is null</exception>
    /// <exception cref="FileSystemComponentException">The specified filesystem entry is recognized as folder</exception>
    /// <exception cref="FileSystemComponentException">The backup type of the file is not supported yet</exception>
    public async Task<FileInfo> DownloadCloudFileAsync(IServiceRequest<File> request)
    {
        var file = request.Data ??
                   throw Context.MessageFactory!.CreateComponentException(this, $"{nameof(File)} is null!");

        // A missing CloudId is reported as an error FileInfo rather than an exception, so callers
        // must check the returned object; folders and unsupported types still throw below.
        if (file.CloudId is null) return FileInfo.WithError("File was not backed up to a valid source");

        // Only File passes the entity itself to its client; database and mail backups are
        // addressed by cloud id alone.
        return file.ManagedType switch
        {
            ManagedFileSystemEntry.ManagedFileSystemEntryType.File
                => await _fileApiClient.GetFileAsync(file, file.CloudId.Value)
                    .ConfigureAwait(false),

            ManagedFileSystemEntry.ManagedFileSystemEntryType.Database
                => await _databaseBackupFileApiClient.GetSqlFileAsync(file.CloudId.Value)
                    .ConfigureAwait(false),

            ManagedFileSystemEntry.ManagedFileSystemEntryType.Email
                => await _emailBackupApiClient.GetPstFileAsync(file.CloudId.Value)
                    .ConfigureAwait(false),

            ManagedFileSystemEntry.ManagedFileSystemEntryType.Directory
                => throw Context.MessageFactory!.CreateComponentException(this,
                    "The specified filesystem entry is recognized as folder!"),

            ManagedFileSystemEntry.ManagedFileSystemEntryType.Invalid
                => throw Context.MessageFactory!.CreateComponentException(this,
                    "The backup type of the file is not supported yet!"),

            _ => throw Context.MessageFactory!.CreateComponentException(this, "File is not one of the backup types!")
        };
    }

    /// <summary>
    ///     Fetches file versions from the cloud api
    /// </summary>
    /// <param name="request">
    ///     FileSystemEntry Ids that will be used to fetch versions for. Will do cross check to find the files
    ///     in the cloud.
    /// </param>
    /// <returns>Versions of the file from the cloud one by one</returns>
    public async Task<List<FileVersionInfo>> GetCloudFileVersionsAsync(IServiceRequest<DomainItemSet<long>> request)
    {
        var versions = new List<FileVersionInfo>();

        // Distinct keeps a repeated id from fetching and appending the same versions twice; order
        // of the result follows the first occurrence of each id.
        foreach (var item in request.Data.Items.Distinct())
        {
            // The Parent navigation is loaded with the entry because the plain file client
            // receives the whole entry, not just its cloud id.
            var file = await _fileRepository.GetAsync(item,
                nameof(File
                    .Parent));

            // Ids with no stored entry, or entries never uploaded, are skipped silently, so an
            // empty list can mean nothing was found rather than an error.
            if (file is null || file.CloudId is null)
            {
                continue;
            }

            // The branch follows the request's Domain, not each file's ManagedType, so every id in
            // one request is fetched through the same api client; an unsupported domain throws on
            // the first stored file and discards versions already collected.
            var fileVersions = await (request.Data!.Domain switch
            {
                ApplicationDomain.File => _fileApiClient.GetFileVersionsAsync(file, file.CloudId!.Value),
                ApplicationDomain.Database => _databaseBackupFileApiClient.GetSqlFileVersionsAsync(file.CloudId!.Value),
                ApplicationDomain.Email => _emailBackupApiClient.GetPstFileVersionsAsync(file.CloudId!.Value),
                ApplicationDomain.CloudFile => throw Context.MessageFactory!.CreateComponentException(
                    this,
                    "The backup type is not supported yet!"),
                ApplicationDomain.Invalid => throw Context.MessageFactory!.CreateComponentException(
                    this,
                    "The backup type is not recognized!"),
                _ => throw Context.MessageFactory!.CreateComponentException(
                    this,
                    "The backup type is not recognized!")
            });

            // A null reply from an api client counts as no versions, so the result never contains
            // null entries from this path.
            versions.AddRange(fileVersions ?? Array.Empty<FileVersionInfo>());
        }

        return versions;
    }

    /// <summary>
    ///     Downloads the specified version of the requested file and returns a FileVersion object that contains the
    ///     content of the file
    /// </summary>
    /// <param name="request">Request wiht a file to download the version for and version info</param>
    /// <returns>FileVersion object that contains the version and the content of the related file</returns>
    public async Task<FileVersion> DownloadCloudFileVersionAsync(IServiceRequest<File> request)
    {
        var file = request.Data;
        // The version to fetch travels in the request arguments; it is checked before the file so
        // a missing version fails first even when the file is also null.
        var versionInfo = request.ServiceRequestArguments ??
                          throw Context.MessageFactory!.CreateComponentException(this,
                              $"{nameof(request.ServiceRequestArguments)} is null");

        if (file is null)
        {
            throw Context.MessageFactory!.CreateComponentException(this,
                "Can not download file version of a null file.");
        }

        // Unlike the single download, CloudId is not checked here and is dereferenced with the
        // null-forgiving operator, so callers must pass an entry that has been uploaded.
        var fileContent = file.ManagedType switch
        {
            ManagedFileSystemEntry.ManagedFileSystemEntryType.File =>
                await _fileApiClient.DownloadFileVersionAsync(file, file.CloudId!.Value, versionInfo),
            ManagedFileSystemEntry.ManagedFileSystemEntryType.Database =>
                await _databaseBackupFileApiClient.DownloadSqlFileVersionAsync(file.CloudId!.Value, versionInfo),
            ManagedFileSystemEntry.ManagedFileSystemEntryType.Email =>
                await _emailBackupApiClient.DownloadPstFileVersionAsync(file.CloudId!.Value, versionInfo),

            ManagedFileSystemEntry.ManagedFileSystemEntryType.CloudFile =>
                throw Context.MessageFactory!.CreateComponentException(
                    this,
                    $"Backup type of {ManagedFileSystemEntry.ManagedFileSystemEntryType.CloudFile} is not yet implemented!"),
            ManagedFileSystemEntry.ManagedFileSystemEntryType.Directory =>
                throw Context.MessageFactory!.CreateComponentException(this, "Directories are not supported"),
            ManagedFileSystemEntry.ManagedFileSystemEntryType.Invalid =>
                throw Context.MessageFactory!.CreateComponentException(this, "Invalid file type"),

            _ => throw Context.MessageFactory!.CreateComponentException(this, $"Unknown file type {file.ManagedType}")
        };

        // The callback turns a raised event into an application message event, copying the query
        // from its arguments; the cast assumes those arguments are
        // ApplicationMessageEventArguments and throws otherwise.
        return new FileVersion(fileContent, versionInfo,
            (value) => Context.EventFactory!.CreateApplicationMessageEvent(this,
                query: ((ApplicationMessageEventArguments)value.Arguments).Query));
    }
}
