/*
 * Marks and unmarks email files for backup in batches, and discovers Outlook data files by passing
 * each one to a caller-supplied callback. The mark and unmark methods look up each referenced
 * entry through the file-system discovery service, set its managed type and write it back,
 * throwing on the first failure. Discovery first runs a filtered pass over the request's callback
 * data when any was supplied. It then runs a pass over the request data that tags files whose
 * extension is in the global policy list. When the discovered-entry observer is not empty, it
 * finally stores consumer allocations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Behavior;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Service;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;

namespace Sytetor.Backup.Desktop.EmailBackup.Service
{
    public partial class EmailBackupService : ServiceBase<IEmailBackupContext>, IEmailBackupService
    {
        #region MarkingUnMarking

        public async Task<bool> BatchMarkToBackupFileSystemEntryReferencesAsync(
            IServiceRequest<IEnumerable<FileSystemEntryReference>> request)
        {
            foreach (var eachFileSystemEntryReference in request.Data)
            {
                // Validation runs again for every item, so entries already updated earlier in the
                // batch stay updated if a later check throws.
                if (!ValidateEmailBackupIntervention(out string faultReason))
                {
                    throw Context.MessageFactory.CreateComponentException(this, faultReason);
                }

                var requestGetFileSystemEntry = request.Reuse(message: eachFileSystemEntryReference);

                var responseGetFileSystemEntry = await _fileSystemDiscoveryService!.GetFileSystemEntryAsync(request: requestGetFileSystemEntry).ConfigureAwait(continueOnCapturedContext: false);
                responseGetFileSystemEntry.ThrowIfFailedOrNull(exceptionFailureMessage: "Unable to find specified file!");
                // Extensions are compared ordinally ignoring case, so ".PST" passes when the
                // policy list holds ".pst".
                responseGetFileSystemEntry.ThrowIfFailedOrNot(whenConditionIsNotTrue: (file) => Context.Configuration.GlobalPolicy.EmailFileExtensions.Any(filterExtension => string.Equals(a: filterExtension, b: file.Extension, comparisonType: StringComparison.OrdinalIgnoreCase)), exceptionFailureMessage: "Specified file is not type of Email files!");

                var fileSystemEntry = responseGetFileSystemEntry.Data;
                // Only the in-memory copy changes here; the state is persisted by the update call
                // below.
                fileSystemEntry.ManagedType = ManagedFileSystemEntry.ManagedFileSystemEntryType.ToBeBackedUp;

                var requestUpdateLocalFileSystemEntry = request.Reuse(message: fileSystemEntry);

                var responseUpdateLocalFileSystemEntry = await _fileSystemDiscoveryService!.UpdateLocalFileSystemEntryAsync(request: requestUpdateLocalFileSystemEntry).ConfigureAwait(continueOnCapturedContext: false);
                responseUpdateLocalFileSystemEntry.ThrowIfFailedOrNull(exceptionFailureMessage: "Unable to mark the specified file as to be backed-up!");
            }

            // Returns true only after every entry was fetched and updated; an empty batch returns
            // true without calling the service.
            return true;
        }

        public async Task<bool> BatchUnmarkToBackupFileSystemEntryReferencesAsync(
            IServiceRequest<IEnumerable<FileSystemEntryReference>> request)
        {
            foreach (var eachFileSystemEntryReference in request.Data)
            {
                // Same per-item check as in marking, so a mid-batch failure leaves earlier entries
                // already unmarked.
                if (!ValidateEmailBackupIntervention(out string faultReason))
                {
                    throw Context.MessageFactory.CreateComponentException(this, faultReason);
                }

                var requestGetFileSystemEntry = request.Reuse(message: eachFileSystemEntryReference);

                var responseGetFileSystemEntry = await _fileSystemDiscoveryService!.GetFileSystemEntryAsync(request: requestGetFileSystemEntry).ConfigureAwait(continueOnCapturedContext: false);
                responseGetFileSystemEntry.ThrowIfFailedOrNull(exceptionFailureMessage: "Unable to find specified file!");

                var fileSystemEntry = responseGetFileSystemEntry.Data;
                // Unmarking moves the entry to Backedup, so it leaves the to-be-backed-up filter
                // in discovery.
                fileSystemEntry.ManagedType = ManagedFileSystemEntry.ManagedFileSystemEntryType.Backedup;

                var requestUpdateLocalFileSystemEntry = request.Reuse(message: fileSystemEntry);

                var responseUpdateLocalFileSystemEntry = await _fileSystemDiscoveryService!.UpdateLocalFileSystemEntryAsync(request: requestUpdateLocalFileSystemEntry).ConfigureAwait(continueOnCapturedContext: false);
                responseUpdateLocalFileSystemEntry.ThrowIfFailedOrNull(exceptionFailureMessage: "Unable to de-mark the specified file as to be backed-up!");
            }

            return true;
        }

        #endregion

        #region DiscoverPstFiles

        public async Task<bool> DiscoverOutlookDataFilesAsync(
            IServiceRequest<IEnumerable<File>> request,
            Action<File> batchCallback)
        {
            var callbackFileSystemEntries = request.CallbackData;
            // Computed once from the original callback data, so true only when it is non-null and
            // non-empty; the reassignment below does not change it.
            var useThreshold = callbackFileSystemEntries?.Any() ?? false;

            void EvaluateEmailFile(File emailFile)
            {
                // Uses the policy collection's own Contains, not the explicit case-insensitive
                // match used when marking.
                if (Context.Configuration.GlobalPolicy.EmailFileExtensions.Contains(emailFile.Extension))
                    emailFile.ManagedType = ManagedFileSystemEntry.ManagedFileSystemEntryType.ToBeBackedUp;
            }

            async Task<bool> CallbackFileSystemEntries()
            {
                // OfType drops null items and any items that are not File.
                foreach (var eachBatchFileSystemEntry in request.Data.OfType<File>())
                {
                    EvaluateEmailFile(emailFile: eachBatchFileSystemEntry);

                    // Every File reaches the callback, whether or not it was tagged.
                    batchCallback.Invoke(obj: eachBatchFileSystemEntry);
                }

                return true;
            }

            async Task<bool> CallbackFilteredFileSystemEntries()
            {
                // Filters the request's callback data, not the local variable, keeping only
                // entries already marked ToBeBackedUp.
                var fileSystemEntries = await FilterFileSystemEntriesAsync(
                    request: request.Reuse(message: request.CallbackData).ForComponent(this),
                    target: super => super.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.ToBeBackedUp).ConfigureAwait(continueOnCapturedContext: false);

                // Throws when nothing passes the filter, so supplied callback data with no marked
                // entries aborts discovery before the regular pass.
                fileSystemEntries.ThrowIfFailedOrNot(whenConditionIsNotTrue: fse => fse?.Any() ?? false, exceptionFailureMessage: "No file system entries available!");

                foreach (var eachBatchFileSystemEntry in fileSystemEntries.Data)
                {
                    batchCallback.Invoke(obj: eachBatchFileSystemEntry);
                }

                return true;
            }

            async Task<bool> CallbackRegularPersistentFileSystemEntries()
            {
                // Filtered entries are delivered first, then the full request data, so an entry in
                // both sets can reach the callback twice.
                if (useThreshold)
                {
                    await CallbackFilteredFileSystemEntries().ConfigureAwait(continueOnCapturedContext: false);
                }

                await CallbackFileSystemEntries().ConfigureAwait(continueOnCapturedContext: false);

                return true;
            }

            if (!Context.Observer.FileSystemEntryDiscovered.IsEmpty)
            {
                // With observers present, the local becomes a new empty collection, and that
                // collection is what gets stored after the passes.
                callbackFileSystemEntries = new();
            }

            await CallbackRegularPersistentFileSystemEntries().ConfigureAwait(continueOnCapturedContext: false);

            // The observer is checked again here, after both callback passes have finished.
            if (!Context.Observer.FileSystemEntryDiscovered.IsEmpty)
            {
                StoreConsumerAllocations(eventCallback: Context.Observer.FileSystemEntryDiscovered, dataCallback: callbackFileSystemEntries);
            }

            return true;
        }

        #endregion
    }
}
