/*
 * Builds data-access and domain model objects for file system tracking, file versions, filters,
 * notifications, bandwidth settings and pagination. Each method creates a fresh object on every
 * call and fills it from its arguments plus fixed defaults; paths given to the entry builders are
 * normalised with FixFilePathCasing. The FileInfo overload of CreateManagedFileSystemEntry feeds
 * the full overload, which picks the File or Folder subtype and then sets the fields specific to
 * that subtype.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Notification;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Bandwidth = Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Bandwidth;
using DataAccessModel = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using FileSystemModel = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Factory;

public class ObjectFactory : IObjectFactory
{
    /// <summary>
    /// The path is normalised with FixFilePathCasing; Name is set to an empty string rather than
    /// derived from the path.
    /// </summary>
    public FileSystemEntryReference CreateFileSystemEntryReference(string path, Domains.Common.Platform platform)
    {
        return new FileSystemEntryReference
        {
            Name = string.Empty,
            Path = path.FixFilePathCasing()
        };
    }

    public DataAccessModel.ManagedFileSystemEntry CreateManagedFileSystemEntry(FileInfo fileInfo)
    {
        // An entry read from disk gets id 0, managed type Ignored and timestamps from the FileInfo
        // extension helpers; its statuses fall back to the full overload's defaults.
        return CreateManagedFileSystemEntry(0L, fileInfo.Name, fileInfo.Extension, fileInfo.FullName, fileInfo.Length,
            fileInfo.ResolveFileSystemEntryType(), FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType.Ignored, fileInfo.GetCreationTime(), fileInfo.GetLastWriteTime());
    }

    public DataAccessModel.ManagedFileSystemEntry CreateManagedFileSystemEntry(
        long id, string name, string extension, string nativePath, long length,
        FileSystemModel.FileSystemEntry.FileSystemEntryType type, FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType managedType,
        DateTime createdAt, DateTime? modifiedAt = null, DateTime? deletedAt = null,
        FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus? monitoringStatus = null, FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryPersistencyStatus? persistencyStatus = null, FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntrySynchronizationStatus? synchronizationStatus = null,
        DateTime? synchedAt = null, long? cloudId = null, long? parentId = null, DataAccessModel.FileSystemEntry? parent = null, long? monitoredFolderId = null)
    {
        // Only FileSystemEntryType.File yields a File; for any other type the conditional gives
        // null, the as-cast stays null, and ?? creates a Folder.
        var value = (type == FileSystemModel.FileSystemEntry.FileSystemEntryType.File ? new DataAccessModel.File() : default) as DataAccessModel.ManagedFileSystemEntry ?? new DataAccessModel.Folder();

        value.Id = id;
        value.Name = name;
        value.Extension = extension;
        value.Path = nativePath.FixFilePathCasing();
        value.Length = length;
        value.Type = type;
        value.ManagedType = managedType;
        // Null status arguments default to Monitored, CloudBacked and UnSynched respectively.
        value.MonitoringStatus = monitoringStatus ?? FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored;
        value.PersistencyStatus = persistencyStatus ?? FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryPersistencyStatus.CloudBacked;
        value.SynchronizationStatus = synchronizationStatus ?? FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntrySynchronizationStatus.UnSynched;
        value.CreatedAt = createdAt;
        value.ModifiedAt = modifiedAt;
        value.DeletedAt = deletedAt;
        value.SynchedAt = synchedAt;
        value.CloudId = cloudId;
        value.ParentId = parentId;
        value.MonitoredFolderId = monitoredFolderId;

        // Subtype fields are set after the shared ones: a file starts at version 1 with no hash or
        // signature, and a folder is marked as neither a known folder nor a policy folder.
        switch (value)
        {
            case DataAccessModel.File file:
                file.Hash = null;
                file.SignatureHash = null;
                file.SignatureId = null;
                file.VersionNumber = 1;
                break;
            case DataAccessModel.Folder folder:
                folder.IsKnownFolder = false;
                folder.IsPolicyFolder = false;
                break;
        }

        return value;
    }

    public IDictionary<string, FileSystemEntryDescriptor> CreateFileSystemEntryDescriptorDictionary(
        IEnumerable<FileSystemInfo> physicalFileSystemEntries)
    {
        // Entries are grouped by full name, so duplicates keep only their first occurrence; keys
        // then drop a trailing directory separator, e.g. C:\Data\ becomes C:\Data. Two full names
        // that differ only by that separator map to one key and make ToDictionary throw an
        // ArgumentException.
        var physicalEntries = physicalFileSystemEntries.GroupBy(entry => entry.FullName)
            .ToDictionary(group => group.Key.TrimEnd(Path.DirectorySeparatorChar),
                group => new FileSystemEntryDescriptor { PhysicalEntry = group.First() });

        return physicalEntries;
    }

    /// <summary>
    /// The profile holds only the three statuses and the optional folder and parent ids; unlike the
    /// entry builder, it applies no status defaults.
    /// </summary>
    public ManagedFileSystemEntryProfile CreateManagedFileSystemEntryProfile(
        FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus monitoringStatus,
        FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryPersistencyStatus persistencyStatus,
        FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntrySynchronizationStatus synchronizationStatus,
        long? monitoredFolderId = null, long? parentId = null)
    {
        return new ManagedFileSystemEntryProfile
        {
            MonitoringStatus = monitoringStatus,
            PersistencyStatus = persistencyStatus,
            SynchronizationStatus = synchronizationStatus,
            MonitoredFolderId = monitoredFolderId,
            ParentId = parentId
        };
    }

    public FileVersion CreateFileVersion(
        long? id, long fileId, long? fileCloudId, string name, long length, long realLength, string versionType,
        long? versionNumber = null, DateTime? versionDate = null, string versionPath = null,
        string signaturePath = null, string hash = null,
        string status = null, long? baseId = null, long? shiftId = null,
        long? createdBy = null, string createdByType = null, DateTime? createdAt = null,
        DateTime? updatedAt = null, DateTime? deletedAt = null
    )
    {
        // Every value is copied as given; nullable arguments stay null when omitted, with no
        // defaults and no validation.
        return new FileVersion
        {
            Id = id,
            FileId = fileId,
            FileCloudId = fileCloudId,
            Name = name,
            Length = length,
            RealLength = realLength,
            VersionType = versionType,
            VersionNumber = versionNumber,
            VersionDate = versionDate,
            VersionPath = versionPath,
            SignaturePath = signaturePath,
            Hash = hash,
            Status = status,
            BaseId = baseId,
            ShiftId = shiftId,
            CreatedBy = createdBy,
            CreatedByType = createdByType,
            CreatedAt = createdAt,
            UpdatedAt = updatedAt,
            DeletedAt = deletedAt
        };
    }

    /// <summary>
    /// Values are lowercased with the invariant culture, e.g. "Report.PDF" becomes "report.pdf";
    /// calling with no values gives an empty Value array.
    /// </summary>
    public virtual INameFilter CreateNameFilter(string filterName, Base.Filter.FilterMode filterMode,
        params string[] filterValue)
    {
        return new NameFilter
        {
            Name = filterName,
            Type = Base.Filter.FilterType.Name,
            Mode = filterMode,
            Value = filterValue.Select(value => value.ToLowerInvariant()).ToArray()
        };
    }

    /// <summary>
    /// Extension values are lowercased the same way as name filter values.
    /// </summary>
    public virtual IExtensionFilter CreateExtensionFilter(string filterName, Base.Filter.FilterMode filterMode,
        params string[] filterValue)
    {
        return new ExtensionFilter
        {
            Name = filterName,
            Type = Base.Filter.FilterType.Extension,
            Mode = filterMode,
            Value = filterValue.Select(value => value.ToLowerInvariant()).ToArray(),
        };
    }

    /// <summary>
    /// Path values keep their casing, and the caller's array is stored directly rather than copied.
    /// </summary>
    public virtual IPathFilter CreatePathFilter(string filterName, Base.Filter.FilterMode filterMode,
        params string[] filterValue)
    {
        return new PathFilter
        {
            Name = filterName,
            Type = Base.Filter.FilterType.Path,
            Mode = filterMode,
            Value = filterValue,
        };
    }

    /// <summary>
    /// A size filter holds one numeric value; boundaryType is stored alongside it with no check
    /// against filterValue.
    /// </summary>
    public virtual ISizeFilter CreateSizeFilter(string filterName, Base.Filter.FilterMode filterMode, long filterValue,
        Base.Filter.FilterNumericBoundaryType boundaryType)
    {
        return new SizeFilter
        {
            Name = filterName,
            Type = Base.Filter.FilterType.Size,
            Mode = filterMode,
            Value = filterValue,
            BoundaryType = boundaryType
        };
    }

    public Domains.Common.Notification.Notification CreateNotification(
        Encapsulation.Component.IComponent source,
        NotificationType type,
        NotificationTarget target,
        NotificationPriority priority,
        string header, string content)
    {
        // Each notification gets a new random Guid and a local-time timestamp from DateTime.Now,
        // taken when this method runs.
        return new Domains.Common.Notification.Notification
        {
            Id = Guid.NewGuid(),
            DateTime = DateTime.Now,
            Source = source,
            Type = type,
            Target = target,
            Priority = priority,
            Header = header,
            Content = content
        };
    }

    public Bandwidth CreateBandwidth(bool enabled, ulong value, BandwidthUnit unit)
    {
        // Value and unit are stored as given, and Enabled is kept separately, so a disabled
        // bandwidth still carries its value.
        return new Bandwidth
        {
            Enabled = enabled,
            Value = value,
            Unit = unit
        };
    }

    public PaginationInformation CreatePaginationInformation(int page, int perPage, long totalRecords)
    {
        // Page, PerPage and TotalRecords are stored without range checks, so zero or negative
        // values pass through unchanged.
        return new PaginationInformation
        {
            Page = page,
            PerPage = perPage,
            TotalRecords = totalRecords
        };
    }
}
