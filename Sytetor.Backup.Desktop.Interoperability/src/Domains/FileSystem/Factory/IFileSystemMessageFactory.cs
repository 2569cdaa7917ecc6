/*
 * Builds the request objects that the file system domain hands to its services: discovery,
 * monitoring and search request data, plus file transfer requests and a transfer status query. It
 * merges the service and activity message factories. Transfer requests name a source Guid, an
 * ApplicationDomain and either plain file ids or file id and version pairs.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;

public interface IFileSystemMessageFactory: IServiceMessageFactory, IActivityMessageFactory
{

    /// <summary>
    /// Only the location is required. By default sub-entries are included, physical discovery is
    /// used if index discovery fails, physical results are indexed, and results come back
    /// ByInstance. The nullable type, status and source arguments become non-nullable properties on
    /// IFileSystemEntryFilterOptions, so the implementation must pick a value whenever one is null.
    /// </summary>
    IFileSystemDiscoveryRequestData CreateDiscoveryRequestData(
        FileSystemEntryReference location,
        FileSystemEntryType? entryType = null,
        ManagedFileSystemEntryType? managedEntryType = null,
        INameFilter nameFilter = null,
        IExtensionFilter fileExtensionFilter = null,
        ISizeFilter sizeFilter = null,
        IPathFilter pathFilter = null,
        FileSystemEntryMonitoringStatus? monitoringStatus = null, 
        FileSystemEntrySynchronizationStatus? synchronizationStatus = null,
        FileSystemEntryPersistencyStatus? persistencyStatus = null,
        bool includeSubEntries = true,
        FileSystemEntryDiscoverySource? discoverySource = null,
        bool verifyPhysicalPresenceOfIndexDiscoveryResults = false, 
        bool discoverPhysicallyIfIndexDiscoveryFails = true,
        bool indexPhysicalDiscoveryResults = true,
        bool updateIndexDiscoveryResultsWithPhysicalFileSystemEntries = false,
        ManagedFileSystemEntryProfile profileToApplyDiscoveryResult = null,
        bool blindSaveDiscoveryResults = false,
        bool excludeNonChangedEntriesFromDiscoveryResult = false,
        IndexAccessType retrieveDiscoveryResultsAs = IndexAccessType.ByInstance,
        CancellationToken cancellationToken = default);


    /// <summary>
    /// Only the subject is required. The nullable watch, merging and interval arguments map to
    /// non-nullable properties of IFileSystemMonitoringRequestData.
    /// </summary>
    IFileSystemMonitoringRequestData CreateMonitoringRequestData(
        FileSystemEntryReference subject,
        Model.FileSystemMonitor.FileSystemChangeTypes? changeTypesOfInterest = null,
        bool? watchSubDirectories = null,
        INameFilter nameFilter = null,
        IExtensionFilter extensionFilter = null,
        IPathFilter pathFilter = null,
        ISizeFilter sizeFilter = null,
        bool? changeMergingEnabled = null,
        TimeSpan? mergedChangeInterval = null);

    /// <summary>
    /// Takes the extensions to look for and whether an MFT search may be used;
    /// IFileSystemContext.IsMftEnabled reports whether MFT is on.
    /// </summary>
    IFileSystemSearchRequestData CreateSearchRequestData(
        string[] fileExtensions, 
        bool useMftSearchIfPossible);
    #region File Transfer requests
    /// <summary>
    /// Uploads address files by id only, while the download builder below carries FileIdVersionPair
    /// items and a target path.
    /// </summary>
    FileTransferRequest<FileIdVersionPair> CreateFileUploadRequest(
        Guid transferSourceId, 
        ApplicationDomain transferDomain,
        TrackingBehaviour trackingBehaviour, 
        long[] fileIds);

    FileTransferRequest<FileIdVersionPair> CreateFileDownloadRequest(
        Guid transferSourceId,
        ApplicationDomain transferDomain,
        TrackingBehaviour trackingBehaviour, 
        string downloadPath,
        FileIdVersionPair[] fileTransferItems);
    /// <summary>
    /// Yields a request of plain long ids. Unlike the upload and download builders, it takes a
    /// FileTransferType and no TrackingBehaviour.
    /// </summary>
    FileTransferRequest<long> CreateFileTransferCancellationRequest(
        Guid transferSourceId,
        ApplicationDomain transferDomain,
        FileTransferType transferType,
        long[] fileIds);

    /// <summary>
    /// Source, domain and type are nullable here, unlike in the request builders, and the
    /// information options default to null.
    /// </summary>
    FileTransferQuery CreateFileTransferStatusQuery(
        Guid? transferSourceId,
        ApplicationDomain? transferDomain,
        FileTransferType? transferType,
        long[] fileIds, 
        FileTransferItemInformationOptions fileTransferItemInformationOptions = null);
    #endregion

}
