using Autofac;
using AutoMapper;
using Sytetor.Backup.Desktop.FolderBackup.Components;
using Sytetor.Backup.Desktop.FolderBackup.Configurations;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.FolderBackup.V2;

/// <summary>
///     <para>
///         Defines actions that can be performed on the folders monitored for backup.
///     </para>
/// </summary>
public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
{
    #region Methods - Private

    /// <summary>
    ///     Checks if it's allowed to monitor selected path.
    /// </summary>
    /// <param name="folderPath">Selected folder path.</param>
    private async Task<bool> DirectoryCheck(string folderPath)
    {
        // Both absolute-path checks come first, so UNC shares, mapped and removable drives fail
        // before any database lookup. Relative paths cannot be checked this way: the Uri
        // constructor throws on them.
        if (new Uri(folderPath).IsUnc ||
            new DriveInfo(Path.GetPathRoot(folderPath)).DriveType != DriveType.Fixed)
        {
            throw Context.MessageFactory.CreateComponentException( this,
                "Only local paths are allowed! Rejected path: " + folderPath );
        }

        // This matches the whole path, ignoring case on Windows. Subfolders of a blocked directory
        // do not match here.
        if( _folderConfiguration.BlockedDirectories.FirstOrDefault( f => f.Equals( folderPath, Context.Runtime.CurrentPlatform == Platform.Windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal ) ) != null )
        {
            throw Context.MessageFactory.CreateComponentException( this,
                "The blocked directory cannot be monitored! Path: " + folderPath );
        }

        // The profile rule is skipped when no profiles directory is known.
        if( !string.IsNullOrWhiteSpace( Context.Runtime.UserProfilesDirectoryPath ) && folderPath.HasRelationTo(
            Context.Runtime.UserProfilesDirectoryPath,
            out FileSystemEntry.FilesystemEntryRelationship r ) )
        {
            // Only the profiles directory itself and its immediate children are refused. Deeper
            // folders such as a user's Documents pass this check.
            if( r is FileSystemEntry.FilesystemEntryRelationship.Equal
                or FileSystemEntry.FilesystemEntryRelationship.DirectChild )
            {
                throw Context.MessageFactory.CreateComponentException( this,
                    "Monitoring of a user's profile root folder is disallowed! Path: " + folderPath );
            }
        }

        if( !string.IsNullOrWhiteSpace( Context.Runtime.OrganizationWorkspacePath ) && folderPath.HasRelationTo(
            Context.Runtime.OrganizationWorkspacePath,
            out FileSystemEntry.FilesystemEntryRelationship workspaceRelationship ) )
        {
            // Equal, Parent and Child are all rejected, so a folder that contains the workspace is
            // refused, and so is a folder inside it. Other relations pass.
            if( workspaceRelationship is FileSystemEntry.FilesystemEntryRelationship.Equal
                or FileSystemEntry.FilesystemEntryRelationship.Parent
                or FileSystemEntry.FilesystemEntryRelationship.Child )
            {
                throw Context.MessageFactory.CreateComponentException( this,
                    "Monitoring of the workspace directories of " + Context.Runtime.Configuration.OrganizationName +
                    " apps is disallowed! Path: " + folderPath );
            }
        }

        // Validate against the temp directories of the database backup tasks.
        IServiceRequest databaseBackupTaskListRequest =
            Context.MessageFactory.CreateServiceRequest( this );

        IServiceResponse<IEnumerable<DatabaseBackupTask>> response =
            await _databaseBackupService.GetDatabaseBackupTaskListAsync( databaseBackupTaskListRequest );

        // Windows paths compare case-insensitively. Other platforms compare them exactly.
        StringComparison pathComparisonType = Context.Runtime.CurrentPlatform == Platform.Windows
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        // This is a substring test on the temp path, so a task's temp directory equal to or under
        // the folder is rejected. For example, folder "C:\Data" rejects temp directory
        // "C:\Data\Tmp".
        if( response.Data
                .FirstOrDefault( databaseBackupTask => databaseBackupTask.BackupTempDirectory
                    .Contains( folderPath, pathComparisonType ) ) !=
            null )
        {
            throw Context.MessageFactory.CreateComponentException( this,
                "The directory used as the temp directory in the database backup task cannot be monitored! Path: " +
                folderPath );
        }

        // Every refusal throws instead of returning false, so callers must handle the component
        // exception. A true result means all checks passed.
        return true;
    }

    #endregion

    #region Methods - Public

    /// <summary>
    ///     Gets collection of files associated to given folder on database belonging to defined organization workspace
    ///     of the current user.
    /// </summary>
    /// <param name="request">Service request containing input data.</param>
    public async Task<IServiceResponse<IEnumerable<File>>> GetFilesAsync(IServiceRequest<long> request)
    {
        IEnumerable<File> data =
            await _folderManager.GetFilesAsync( request.Data, cancellationToken: CancellationTokenSource.Token );

        return Context.MessageFactory.CreateServiceResponse( this, data );
    }

    /// <summary>
    ///     Gets collection of folders associated to given id on database belonging to defined organization workspace
    ///     of the current user.
    /// </summary>
    /// <param name="request">Service request containing input data.</param>
    /// <param name="deletedOnly">Whether to return only records would be deleted on the current synchronization instance.</param>
    public async Task<IServiceResponse<IEnumerable<Folder>>> GetFoldersAsync(
        IServiceRequest<long> request, bool deletedOnly = false )
    {
        IEnumerable<Folder> data = await _folderManager.GetFoldersAsync( request.Data, false, deletedOnly,
            CancellationTokenSource.Token );

        return Context.MessageFactory.CreateServiceResponse( this, data );
    }

    /// <summary>
    ///     Gets all deleted records would be deleted on the current synchronization instance.
    /// </summary>
    /// <param name="request">Service request containing input data.</param>
    /// <param name="retentionDays">Selects all records deleted since the given amount of days.</param>
    public async Task<IServiceResponse<IEnumerable<DeletedFolderInfo>>> GetAllDeletedFoldersAsync(
        IServiceRequest request, int retentionDays = 60 )
    {
        // With the default of 60, only folders deleted within the last 60 days are returned.
        IEnumerable<DeletedFolderInfo> infos =
            await _folderManager.GetAllDeletedFoldersAsync( retentionDays, CancellationTokenSource.Token );

        return Context.MessageFactory.CreateServiceResponse( this, infos );
    }

    /// <summary>
    ///     Gets the collection of monitored folders.
    /// </summary>
    /// <param name="request">
    ///     Service request containing a <see cref="RootFoldersQuery" /> filter.
    /// </param>
    public async Task<IServiceResponse<IEnumerable<MonitoredFolder>>> GetRootFoldersAsync(
        IServiceRequest<RootFoldersQuery> request )
    {
        return await TryServiceResponseAsync( Get );

        async Task<List<MonitoredFolder>> Get()
        {
            IEnumerable<MonitoredFolder> monitoredFolders =
                await _folderManager.GetMonitoredFoldersAsync( request.Data );

            // The result is copied into a List, which fully enumerates the query before the
            // response is built.
            return new List<MonitoredFolder>( monitoredFolders );
        }
    }

    /// <summary>
    ///     Determines whether the specified file was uploaded to the server by verifying if new version of the file exists
    ///     with an upload date that falls within 30 seconds of the synchronization event.
    /// </summary>
    /// <param name="se">Database file.</param>
    private async Task<bool> VerifyUploadAsync( SynchronizationEvent se )
    {
        IEnumerable<FileVersion> versions =
            await _fileManager.GetVersionsAsync( se.File, cancellationToken: CancellationToken.None );

        // Max throws on an empty sequence, so a file with no versions is reported as not uploaded
        // first.
        if( !versions.Any() )
        {
            return false;
        }

        DateTime lastVersionUploadedDate = versions.Max( v => v.VersionDate );

        // A version dated after the event gives a negative difference and also counts as uploaded.
        // For example, an event at 12:00:40 with the newest version at 12:00:15 gives 25 s, which
        // is true; 12:00:05 gives 35 s, which is false.
        if( se.Date - lastVersionUploadedDate <= TimeSpan.FromSeconds( 30 ) )
        {
            return true;
        }

        return false;
    }

    #endregion
}
