/*
 * Routes a managed file to an upload routine chosen by its managed entry type, then records the
 * resulting cloud id on the stored file record. Each routine returns a pair of cloud file
 * information and file version, and a component exception is raised unless both are present and
 * the information carries an id. The stored record is then reloaded, given the cloud id and
 * updated. After that, it is filled with cloud data and hash values taken from the caller's
 * instance. The method returns the new version.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Response;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message.Error;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ServiceProxy.FileSystem.Arguments;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ServiceProxy.FileSystem;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;

namespace Sytetor.Backup.Desktop.FileSystem.Service
{
    /// <summary>
    /// Component that wraps filesystem cloud service interface.
    /// </summary>
    public partial class FileSystemCloudService : ServiceBase<IFileSystemContext>, IFileSystemCloudService, IExceptionProcessor<EmailBackupProfile>
    {

        // <METHODS>
        #region METHODS

        /// <summary>
        /// Ensure a managed file at cloud.
        /// </summary>
        /// <param name="request">Request holding the file to process.</param>
        public async Task<FileVersion> EnsureFileAtCloudAsync(IServiceRequest<File> request)
        {

            var file = request.Data;

            // A request without data fails here, before any upload routine runs.
            if (file is null)
            {

                throw Context.MessageFactory.CreateComponentException(this, "File is null!");

            }

            // Only BackupFile, EmailBackupFile and DatabaseBackupFile reach an upload routine.
            // Folder, Metadata and Storage entries, and any unlisted value, throw a component
            // exception, so nothing is sent to the cloud for them.
            var fileOperationResult =
            file.ManagedType switch
            {

                ManagedFileSystemEntry.ManagedFileSystemEntryType.BackupFile => await EnsureBackupFileAtCloud(file),
                ManagedFileSystemEntry.ManagedFileSystemEntryType.BackupFolder => 
                    throw Context.MessageFactory.CreateComponentException(this, "The specified filesystem entry is recognized as folder!"),

                ManagedFileSystemEntry.ManagedFileSystemEntryType.EmailBackupFile => await EnsureEmailBackupFileAtCloud(file),
                ManagedFileSystemEntry.ManagedFileSystemEntryType.EmailBackupFolder => 
                    throw Context.MessageFactory.CreateComponentException(this, "The specified filesystem entry is recognized as folder!"),

                ManagedFileSystemEntry.ManagedFileSystemEntryType.DatabaseBackupFile => await EnsureDatabaseBackupFileAtCloud(file),
                ManagedFileSystemEntry.ManagedFileSystemEntryType.DatabaseBackupFolder =>
                    throw Context.MessageFactory.CreateComponentException(this, "The backup type of the file is not supported yet!"),


                ManagedFileSystemEntry.ManagedFileSystemEntryType.Metadata => throw Context.MessageFactory.CreateComponentException(this, "The backup type of the file is not supported yet!"),
                ManagedFileSystemEntry.ManagedFileSystemEntryType.Storage => throw Context.MessageFactory.CreateComponentException(this, "File is not one of the backup types!"),
                               
                _ => throw Context.MessageFactory.CreateComponentException(this, "File is not one of the backup types!")

            };

            FileInfo? fileCreateInformation = fileOperationResult.Item1;
            FileVersion? fileVersionInformation = fileOperationResult.Item2;

            // A missing info object, a null info Id or a null version all end here, so a null
            // CloudId is never written to the repository.
            if (fileCreateInformation?.Id is null || fileVersionInformation is null)
            {

                throw Context.MessageFactory.CreateComponentException(this, "An instance of file couldn't be created at cloud!");

            }

            // Keeps the caller's instance, because the record reloaded below may lack the cloud
            // and hash values it carries.
            var fileWithMissingAttributes = file;

            // Reloads by Id with an empty include list, so the update is applied to the stored
            // state rather than to the caller's copy.
            file = await _fileRepository.GetAsync(file.Id, Array.Empty<String>());

            file.CloudId = fileCreateInformation.Id;

            // Only CloudId is changed before this call; the cloud file, versions and hash values
            // below are assigned afterwards, on the in-memory record.
            await _fileRepository.UpdateAsync(file);

            // Cloud file and versions are copied only when the reloaded record lacks them, whereas
            // the two hash values below are always overwritten with the caller's values.
            if (file.CloudFile is null) { file.CloudFile = fileWithMissingAttributes.CloudFile; }
            if (file.CloudVersions is null) { file.CloudVersions = fileWithMissingAttributes.CloudVersions; }

            file.CurrentHash = fileWithMissingAttributes.CurrentHash;
            file.CurrentHashDate = fileWithMissingAttributes.CurrentHashDate;

            // The caller receives only the version from the upload routine; the reloaded and
            // updated record stays local to this method.
            return fileVersionInformation;

        }


        #endregion METHODS
        // </METHODS>

    }

}
