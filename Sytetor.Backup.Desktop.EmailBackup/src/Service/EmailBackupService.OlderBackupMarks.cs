/*
 * Marks email files for backup, or clears that mark, by setting each entry's ManagedType and
 * saving it through the file-system discovery service. The two methods that take references re-run
 * the backup-intervention validation for every item, throw if it fails, then load the entry,
 * change its type and save it. The overload that takes File objects loads the email file list
 * once. It marks only the requested files whose extension is configured, and passes each marked
 * file to a callback.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Sytetor.Backup.Desktop.Interoperability;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;

namespace Sytetor.Backup.Desktop.EmailBackup.Service
{
    public partial class EmailBackupService : ServiceBase<IEmailBackupContext>, IEmailBackupService
    {

        #region · ======== Interaction ==========

        public async Task<bool> BackupFilesAsync(IServiceRequest<IEnumerable<FileSystemEntryReference>> request)
        {
            foreach (var reference in request.Data)
            {
                // Validation runs inside the loop, so it is checked before each reference. An
                // empty request.Data skips it entirely and returns true.
                if (!ValidateEmailBackupIntervention(out var validationMessage))
                {
                    throw Context.MessageFactory.CreateComponentException(this, validationMessage, null);
                }


                var response = await _fileSystemDiscoveryService.GetFileSystemEntryAsync(request.Reuse(reference));
                response.ThrowIfFailedOrNull("Unable to find specified file!");
                // Extensions are compared with OrdinalIgnoreCase against
                // GlobalPolicy.EmailFileExtensions, so an extension that differs from a configured
                // one only in letter case still passes.
                response.ThrowIfFailedOrNot(file => Context.Configuration.GlobalPolicy.EmailFileExtensions
                                                           .Any(filterExtension => string.Equals(filterExtension, file.Extension, StringComparison.OrdinalIgnoreCase)),
                                            "Specified file is not type of Email files!");
                var file = response.Data;


                // The changed type only takes effect once the update call below saves it.
                file.ManagedType = ManagedFileSystemEntryType.BackupSpecified;


                (await _fileSystemDiscoveryService.UpdateLocalFileSystemEntryAsync(request.Reuse(file)))
                                                    .ThrowIfFailedOrNull("Unable to mark the specified file as to be backed-up!");

            }

            // Completing the loop gives true. A validation failure throws instead of returning
            // false.
            return true;
        }

        public async Task<bool> ResetFilesMarkAsync(IServiceRequest<IEnumerable<FileSystemEntryReference>> request)
        {
            foreach (var reference in request.Data)
            {
                // Clearing the mark goes through the same per-item validation as marking.
                if (!ValidateEmailBackupIntervention(out var validationMessage))
                {
                    throw Context.MessageFactory.CreateComponentException(this, validationMessage, null);
                }


                var response = await _fileSystemDiscoveryService.GetFileSystemEntryAsync(request.Reuse(reference));
                response.ThrowIfFailedOrNull("Unable to find specified file!");
                var file = response.Data;


                // No extension check is made here, so any entry the lookup finds is reset to
                // SourceFile.
                file.ManagedType = ManagedFileSystemEntryType.SourceFile;


                (await _fileSystemDiscoveryService.UpdateLocalFileSystemEntryAsync(request.Reuse(file)))
                                                    .ThrowIfFailedOrNull("Unable to de-mark the specified file as to be backed-up!");

            }

            return true;
        }

        public async Task<bool> BackupFilesAsync(IServiceRequest<IEnumerable<File>> request,
                                                  Action<File> onFilePredicate)
        {
            // ToEmpty builds a request without the caller's data, and the full email file list is
            // fetched once for all requested files.
            var files = (await _fileSystemDiscoveryService.GetEmailFilesAsync(request.ToEmpty()))
                                                                      .ThrowIfFailedOrNull()
                                                                      .Data;

            // A requested file is kept only if IsIncluded finds it among the fetched references.
            // Each iteration then works on the File object from request.Data.
            foreach (var emailFile in from file in request.Data
             where file.IsIncluded(files.Select(e => e.Reference))
             let emailFile = files.First(f => ReferenceEquals(f.Reference, file.Reference))
             select file)
             {
                 // Contains uses the collection's own equality, not the explicit OrdinalIgnoreCase
                 // comparison used above. Files that do not match are skipped without an
                 // exception.
                 if (Context.Configuration.GlobalPolicy.EmailFileExtensions
                     .Contains(emailFile.Extension))
                 {
                     emailFile.ManagedType = ManagedFileSystemEntryType.BackupSpecified;

                     (await _fileSystemDiscoveryService.UpdateLocalFileSystemEntryAsync(request.Reuse(emailFile)))
                                                         .ThrowIfFailedOrNull("Unable to mark the specified file as to be backed-up!");

                     // The callback runs only after the save call, and a null callback is allowed.
                     onFilePredicate?.Invoke(emailFile);
                 }

             }

            // Returns true even when no file was marked.
            return true;
        }

        #endregion


    }
}
