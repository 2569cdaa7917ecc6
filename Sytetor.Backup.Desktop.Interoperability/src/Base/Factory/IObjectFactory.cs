/*
 * Declares construction of assorted model objects: file system references and descriptors, managed
 * entry profiles, file versions, the name, extension, path and size filters, notifications,
 * bandwidth settings and pagination information. Each method turns plain arguments into one model
 * instance, so callers need not build these types directly.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Notification;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Factory;

public interface IObjectFactory
{
    public FileSystemEntryReference CreateFileSystemEntryReference(
        string path,
        Platform platform);

    /// <summary>
    /// Takes System.IO FileSystemInfo entries, which cover both files and directories, and returns
    /// them as descriptors keyed by string.
    /// </summary>
    public IDictionary<string, FileSystemEntryDescriptor> CreateFileSystemEntryDescriptorDictionary(
        IEnumerable<FileSystemInfo> physicalFileSystemEntries);

    /// <summary>
    /// The monitored folder ID and the parent ID are optional and default to null.
    /// </summary>
    public ManagedFileSystemEntryProfile CreateManagedFileSystemEntryProfile(
        ManagedFileSystemEntryMonitoringStatus monitoringStatus,
        ManagedFileSystemEntryPersistencyStatus persistencyStatus,
        ManagedFileSystemEntrySynchronizationStatus synchronizationStatus,
        long? monitoredFolderId = default,
        long? parentId = default);
    
    /// <summary>
    /// Only the first seven arguments are required. id and fileCloudId are nullable but must still
    /// be passed, and every later argument defaults to null.
    /// </summary>
    public FileVersion CreateFileVersion(
        long? id,
        long fileId,
        long? fileCloudId,
        string name,
        long length,
        long realLength,
        string versionType,
        long? versionNumber = default,
        DateTime? versionDate = default,
        string versionPath = default,
        string signaturePath = default,
        string hash = default,
        string status = default,
        long? baseId = default,
        long? shiftId = default,
        long? createdBy = default,
        string createdByType = default,
        DateTime? createdAt = default,
        DateTime? updatedAt = default,
        DateTime? deletedAt = default);

    /// <summary>
    /// The name, extension and path filters accept any number of string values through params,
    /// including none.
    /// </summary>
    public INameFilter CreateNameFilter(
        string filterName,
        Filter.FilterMode filterMode,
        params string[] filterValue);
    
    public IExtensionFilter CreateExtensionFilter(
        string filterName,
        Filter.FilterMode filterMode,
        params string[] filterValue);
    
    public IPathFilter CreatePathFilter(
        string filterName,
        Filter.FilterMode filterMode,
        params string[] filterValue);
    
    /// <summary>
    /// Unlike the string filters, the size filter takes a single long value plus a boundary type
    /// that chooses an upper or a lower limit.
    /// </summary>
    public ISizeFilter CreateSizeFilter(
        string filterName,
        Filter.FilterMode filterMode,
        long filterValue,
        Filter.FilterNumericBoundaryType boundaryType);

    public Notification CreateNotification(
        IComponent source,
        NotificationType type,
        NotificationTarget target,
        NotificationPriority priority,
        string header,
        string content);

    public Bandwidth CreateBandwidth(
        bool enabled,
        ulong value,
        BandwidthUnit unit);

    /// <summary>
    /// totalRecords is a long, while page and perPage are int.
    /// </summary>
    public PaginationInformation CreatePaginationInformation(
        int page,
        int perPage,
        long totalRecords);
}
