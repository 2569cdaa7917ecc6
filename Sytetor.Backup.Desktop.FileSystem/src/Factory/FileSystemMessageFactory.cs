/*
 * Builds the request, query and monitoring data objects that file system services take: discovery,
 * search, file transfers, transfer status and change monitoring. Each method copies its arguments
 * into a new object and fills defaults for null arguments where the code gives one. Transfer
 * requests are stamped with local time from DateTime.Now. The methods share no state, so they can
 * be called in any order.
 */
using System;
using System.Linq;
using System.Threading;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;


namespace Sytetor.Backup.Desktop.FileSystem.Factory
{
    /// <summary>
    /// Inherits the generic service message creation from ServiceMessageFactory and holds no fields
    /// of its own.
    /// </summary>
    public class FileSystemMessageFactory : ServiceMessageFactory, IFileSystemMessageFactory
    {
        /// <summary>
        /// Only location and entryType have no default value, so callers must pass entryType
        /// explicitly, even as null. With nothing else passed, includeSubEntries,
        /// discoverPhysicallyIfIndexDiscoveryFails and indexPhysicalDiscoveryResults are true, the
        /// other flags are false, results come back ByInstance and the filters and profile stay
        /// null.
        /// </summary>
        public IFileSystemDiscoveryRequestData CreateDiscoveryRequestData(
            FileSystemEntryReference location, 
            FileSystemEntryType? entryType, 
            ManagedFileSystemEntryType? managedEntryType = null,
            INameFilter? nameFilter = null,
            IExtensionFilter? fileExtensionFilter = null,
            ISizeFilter? sizeFilter = null,
            IPathFilter? pathFilter = null, 
            FileSystemEntryMonitoringStatus? monitoringStatus = null,
            FileSystemEntrySynchronizationStatus? synchronizationStatus = null,
            FileSystemEntryPersistencyStatus? persistencyStatus = null,
            bool includeSubEntries = true,
            FileSystemEntryDiscoverySource? discoverySource = null,
            bool verifyPhysicalPresenceOfIndexDiscoveryResults = false,
            bool discoverPhysicallyIfIndexDiscoveryFails = true,
            bool indexPhysicalDiscoveryResults = true,
            bool updateIndexDiscoveryResultsWithPhysicalFileSystemEntries = false,
            ManagedFileSystemEntryProfile? profileToApplyDiscoveryResult = null,
            bool blindSaveDiscoveryResults = false,
            bool excludeNonChangedEntriesFromDiscoveryResult = false,
            IndexAccessType retrieveDiscoveryResultsAs = IndexAccessType.ByInstance,
            CancellationToken cancellationToken = default)
        {
            // Each null argument falls back to a default: files and folders as entry type, any
            // managed type, monitoring, synchronization and persistency status, and the index as
            // the source. So a caller who passes only a location discovers every indexed entry.
            return new FileSystemDiscoveryRequestData()
            {
                Location = location,
                EntryType = entryType ?? (FileSystemEntryType.File | FileSystemEntryType.Folder),
                ManagedEntryType = managedEntryType ?? Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntryType.Any,
                NameFilter = nameFilter,
                ExtensionFilter = fileExtensionFilter,
                SizeFilter = sizeFilter,
                PathFilter = pathFilter,
                MonitoringStatus = monitoringStatus ?? FileSystemEntryMonitoringStatus.Any,
                SynchronizationStatus = synchronizationStatus ?? FileSystemEntrySynchronizationStatus.Any,
                PersistencyStatus = persistencyStatus ?? FileSystemEntryPersistencyStatus.Any,
                IncludeSubEntries = includeSubEntries,
                DiscoverySource = discoverySource ?? FileSystemEntryDiscoverySource.Index,
                VerifyPhysicalPresenceOfIndexDiscoveryResults = verifyPhysicalPresenceOfIndexDiscoveryResults,
                DiscoverPhysicallyIfIndexDiscoveryFails = discoverPhysicallyIfIndexDiscoveryFails,
                IndexPhysicalDiscoveryResults = indexPhysicalDiscoveryResults,
                UpdateIndexDiscoveryResultsWithPhysicalFileSystemEntries = updateIndexDiscoveryResultsWithPhysicalFileSystemEntries,
                BlindSaveDiscoveryResults = blindSaveDiscoveryResults,
                ProfileToApplyDiscoveryResult = profileToApplyDiscoveryResult,
                RetrieveDiscoveryResultsAs = retrieveDiscoveryResultsAs,
                ExcludeNonChangedEntriesFromDiscoveryResult = excludeNonChangedEntriesFromDiscoveryResult,
                CancellationToken = cancellationToken
            };
        }

        /// <summary>
        /// Extensions are stored exactly as given, and the array reference is kept rather than
        /// copied. SearchAsync later trims leading spaces, asterisks and dots from each extension
        /// and prefixes one dot, so "*.txt", ".txt" and "txt" all become ".txt".
        /// </summary>
        public IFileSystemSearchRequestData CreateSearchRequestData(
            string[] fileExtensions,
            bool useMftSearchIfPossible)
        {
            return new FileSystemSearchRequestData()
            {
                FileExtensions = fileExtensions,
                UseMftSearchIfPossible = useMftSearchIfPossible
            };
        }

        /// <summary>
        /// Each file id becomes a FileIdVersionPair with only FileId set, so every other member of
        /// the pair keeps its default value. For fileIds {5, 9}, Items holds two pairs, with FileId
        /// 5 and FileId 9.
        /// </summary>
        public FileTransferRequest<FileIdVersionPair> CreateFileUploadRequest(Guid transferSourceId,
            ApplicationDomain transferDomain, 
            TrackingBehaviour trackingBehaviour,
            long[] fileIds)
        {
            // Items is built eagerly with ToList, so later changes to the caller's fileIds array
            // do not alter the request. A null fileIds makes Select throw ArgumentNullException.
            return new FileTransferRequest<FileIdVersionPair>
            {
                SourceId = transferSourceId, 
                Domain = transferDomain,
                TransferType = FileTransferType.Upload, 
                TrackingBehaviour = trackingBehaviour,
                Location = null, // No need - we are uploading
                RequestedAt = DateTime.Now, 
                Items = fileIds.Select(fileId => new FileIdVersionPair(){FileId = fileId}).ToList()
                // IDs are the only information here, since the files are accurately represented in the local vault.
            };
        }

        /// <summary>
        /// Unlike the upload request, the caller supplies whole FileIdVersionPair items, so version
        /// information can be passed, and downloadPath is stored even when null.
        /// </summary>
        public FileTransferRequest<FileIdVersionPair> CreateFileDownloadRequest(Guid transferSourceId, 
            ApplicationDomain transferDomain, 
            TrackingBehaviour trackingBehaviour,
            string? downloadPath,
            FileIdVersionPair[] fileTransferItems)
        {
            // Items holds the caller's array itself, not a copy, so later changes to that array
            // show in the request. RequestedAt is local time, not UTC.
            return new FileTransferRequest<FileIdVersionPair>()
            {
                SourceId = transferSourceId,
                Domain = transferDomain,
                TransferType = FileTransferType.Download,
                TrackingBehaviour = trackingBehaviour,
                Location = downloadPath,
                RequestedAt = DateTime.Now,
                Items = fileTransferItems
            };
        }
        
        /// <summary>
        /// The caller picks the transfer type, so uploads and downloads are cancelled through this
        /// same request, identified only by file ids.
        /// </summary>
        public FileTransferRequest<long> CreateFileTransferCancellationRequest(Guid transferSourceId, ApplicationDomain transferDomain, FileTransferType transferType, long[] fileIds)
        {
            // Location is not assigned here, so it keeps the default value set by
            // FileTransferRequest.
            return new FileTransferRequest<long>()
            {
                SourceId = transferSourceId, 
                Domain = transferDomain,
                TransferType = transferType,
                RequestedAt = DateTime.Now, 
                Items = fileIds
            };
        }

        /// <summary>
        /// Every filter except fileIds is nullable and is passed through unchanged.
        /// </summary>
        public FileTransferQuery CreateFileTransferStatusQuery(Guid? transferSourceId, ApplicationDomain? transferDomain,
            FileTransferType? transferType, long[] fileIds, FileTransferItemInformationOptions? fileTransferItemInformationOptions = null)
        {
            // Options passed by the caller replace the default as a whole and are not merged with
            // it. For example, options with only IncludeLocalFileInstance set to true leave out
            // cloud instances and versions, while a null argument requests all three.
            return new FileTransferQuery
            {
                TransferSourceId = transferSourceId,
                TransferDomain = transferDomain,
                TransferType = transferType,
                FileIds = fileIds, 
                TransferItemInformationOptions = fileTransferItemInformationOptions ?? new FileTransferItemInformationOptions()
                {
                    IncludeLocalFileInstance = true,
                    IncludeCloudFileInstance = true,
                    IncludeCloudFileVersions = true
                } 
            };
        }

            /// <summary>
        /// Unset arguments watch every change type in all sub-directories, without merging
        /// consecutive changes.
        /// </summary>
        public IFileSystemMonitoringRequestData CreateMonitoringRequestData(
            FileSystemEntryReference subject,
            Interoperability.Domains.FileSystem.Model.FileSystemMonitor.FileSystemChangeTypes? changeTypesOfInterest = null,
            bool? watchSubDirectories = null,
            INameFilter nameFilter = null,
            IExtensionFilter extensionFilter = null,
            IPathFilter pathFilter = null,
            ISizeFilter sizeFilter = null,
            bool? changeMergingEnabled = null,
            TimeSpan? mergedChangeInterval = null)
        {
            // Merging and interval are defaulted separately: a mergedChangeInterval passed without
            // changeMergingEnabled still leaves ConsecutiveChangeMergingEnabled false. The filters
            // stay null when omitted, even though their parameter types are not marked nullable.
            return new FileSystemMonitoringRequestData
            {
                Subject = subject,
                ChangeTypesOfInterest = changeTypesOfInterest ?? Interoperability.Domains.FileSystem.Model.FileSystemMonitor.FileSystemChangeTypes.All,
                WatchSubDirectories = watchSubDirectories ?? true,
                NameFilter = nameFilter,
                ExtensionFilter = extensionFilter,
                PathFilter = pathFilter,
                SizeFilter = sizeFilter,
                ConsecutiveChangeMergingEnabled = changeMergingEnabled ?? false,
                ConsecutiveChangeInterval = mergedChangeInterval ?? TimeSpan.Zero
            };
        }
    }
}
