/*
 * Both methods make sure a local file has a matching cloud file, create a new local version of it
 * with CreateLocalFileVersion, and register that version in the cloud. The cloud file is fetched
 * by the file's CloudId when one is set, and created otherwise. If the cloud file's last version
 * has the Requested status, that cloud version is updated in place instead of a new one being
 * added. The database backup variant uses the SQL file endpoints and needs the file's
 * DatabaseBackupItem to create the cloud file. Each returns the cloud file info paired with the
 * new local version.
 */
using Autofac;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.FileSystem.Common;
using Sytetor.Backup.Desktop.Interoperability.Base.Cache.Interface;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Azure.Model.Queueing;
using Sytetor.Backup.Desktop.Interoperability.Domains.Backup.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.BackupNotification.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Cryptography.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.DTO;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileTransfer.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.SaveChangeManagement.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Framework.Base.DependencyInjection;
using Sytetor.Backup.Desktop.Interoperability.Framework.Common.FrameworkMessaging;
using Sytetor.Backup.Desktop.Interoperability.UseCases.ActiveAppUsageControl.Context;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Mime;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

/// <summary>The namespace contains all the code that belongs to the FileSystem components (base objects and services). </summary>
namespace Sytetor.Backup.Desktop.FileSystem.Service;

/// <summary>FileSystemCloudService class representing a wrapper for all cloud specific implementations in the FileSystem component.</summary>
/// <seealso  cref="ServiceBase&lt;IFileSystemContext&gt;"/>
/// <seealso  cref="IFileSystemCloudService"/>
/// <seealso  cref="Interoperability.Base.ExceptionHandling.IExceptionProcessor&lt;EmailBackupProfile&gt;"/>
public partial class FileSystemCloudService : ServiceBase<IFileSystemContext>, IFileSystemCloudService
{
    public async Task<(FileInfo, FileVersion)> CreateNewLocalFileVersionAndRespectiveCloudFileVersionAsync(Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File file)
    {
        // If CloudId is set but GetFileAsync returns null, the ?? falls through to
        // CreateFileAsync, so a cloud file that cannot be found is created anew.
        FileInfo cloudFile = (file.CloudId.HasValue ? await this._fileApiClient.GetFileAsync(file, file.CloudId.Value) : null) 
            ?? await this._fileApiClient.CreateFileAsync(file);

        // With no LastVersion the left side is null, which never equals the Requested id, so the
        // flag is false and a new cloud version is created below.
        bool originallyLocalFileVersionWasRequested = cloudFile.LastVersion?.StatusId == (long)VersionCloudOperationStatuses.Requested;

        // The local version is built only after the cloud file is resolved, so it can carry the
        // cloud file's Id for the version API calls.
        FileVersion version = await this.CreateLocalFileVersion(file);
        version.FileCloudId = cloudFile?.Id;

        if (originallyLocalFileVersionWasRequested)
        {
            // Taking the Requested version's Id makes the update target that existing cloud
            // version instead of adding another one.
            version.Id = cloudFile.LastVersion?.Id;
            await this._fileVersionApiClient.UpdateFileVersionAsync(file, version);
        }
        else
            await this._fileVersionApiClient.CreateFileVersionAsync(file, version);

        // The caller gets the cloud file as fetched or created before the version call, so its
        // LastVersion does not reflect the version just sent.
        return (cloudFile, version);
    }

    public async Task<(FileInfo, FileVersion)> CreateNewLocalDataBaseBackupFileVersionAndRespectiveCloudDataBaseBackupFileVersionAsync(Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File file)
    {
        // A CloudId that yields no SQL file leaves cloudFile null, which sends control into the
        // creation branch just as a missing CloudId does.
        FileInfo cloudFile = file.CloudId.HasValue ? await this._databaseBackupFileApiClient.GetSqlFileAsync(file.CloudId.Value) : null;

        if (cloudFile == null)
        {
            // The cloud SQL file is created from its DatabaseBackupItem, matched on BackupFileId;
            // without one a component exception is thrown before any local version is created.
            DatabaseBackupItem dbbi = (await this._databaseBackupItemRepository.FirstOrDefaultAsync(dbbi => dbbi.BackupFileId == file.Id)) 
                                        ?? throw this.Context.MessageFactory.CreateComponentException(this, "Unable to create Database Backup file in cloud: No associated DatabaseBackupItem found for the file!", null);

            cloudFile = await this._databaseBackupFileApiClient.CreateSqlFileAsync(file, dbbi);
        }

        // As in the plain variant, a missing LastVersion makes this false, so only a cloud version
        // in the Requested status is reused.
        bool originallyLocalFileVersionWasRequested = cloudFile.LastVersion?.StatusId == (long)VersionCloudOperationStatuses.Requested;

        FileVersion version = await this.CreateLocalFileVersion(file);
        version.FileCloudId = cloudFile?.Id;

        if (originallyLocalFileVersionWasRequested)
        {
            // The Id is stored on the returned local version, while the update request below names
            // the cloud file through FileId.
            version.Id = cloudFile.LastVersion?.Id;

            // The request carries the file name and the lengths of the new version, and its
            // version type is sent in lower case, whatever casing the local version uses.
            await this._databaseBackupApiClient.UpdateSqlFileVersionAsync(file, new DatabaseBackupFileVersionCreateRequest()
            {
                FileId = cloudFile.Id,
                Length = version.Length,
                RealLength = version.RealLength,
                Name = file.Name,
                VersionType = version.VersionType.ToLowerInvariant()
            });
        }
        else
        {
            // A new cloud version is registered with the same fields as the update, so both
            // branches send identical request content.
            await this._databaseBackupApiClient.CreateSqlFileVersionAsync(file, new DatabaseBackupFileVersionCreateRequest()
            {
                FileId = cloudFile.Id,
                Length = version.Length,
                RealLength = version.RealLength,
                Name = file.Name,
                VersionType = version.VersionType.ToLowerInvariant()
            });
        }

        // The returned cloud file is the one resolved before the version call, matching the plain
        // file variant.
        return (cloudFile, version);
    }
}
