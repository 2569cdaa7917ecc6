/*
 * Registers the AutoMapper maps the API service uses between its DTOs and its domain and request
 * models, grouped by area. Most pairs copy members by matching names. ForMember rules rename
 * members, cast numbers to enums, flatten nested objects or compute values, and some delegate to
 * callbacks on one MemberMappings instance. Request data is built flat: a DTO's nested connection
 * and schedule are mapped in through IncludeMembers and helper maps declared with MemberList.None,
 * then the outer map sets the lists. Bandwidths are built at map time through CreateBandwidth.
 */
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Sytetor.Backup.Desktop.APIService.Models;
using Sytetor.Backup.Desktop.APIService.Models.Application;
using Sytetor.Backup.Desktop.APIService.Models.Archive;
using Sytetor.Backup.Desktop.APIService.Models.Common;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Request;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Response;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.TwoWay;
using Sytetor.Backup.Desktop.APIService.Models.Folders;
using Sytetor.Backup.Desktop.APIService.Models.Installation;
using Sytetor.Backup.Desktop.APIService.Models.Share;
using Sytetor.Backup.Desktop.APIService.Models.USNDatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Automatization;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Notification;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Organization;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileVersion = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileVersion;
using UsnDbBackupTaskDto = Sytetor.Backup.Desktop.APIService.Models.USNDatabaseBackup.UsnDbBackupTaskDto;
using UsnDbBackupItemDto = Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN.UsnDbBackupItemDto;

namespace Sytetor.Backup.Desktop.APIService.TypeMappings;

public partial class ApiServiceTypeMappingProfile
{
    /// <summary>
    /// One map for each pair the controllers translate. The member rules of the other versions
    /// (ClientPolicy bandwidths, address book types, the helpers in MemberMappings) are joined
    /// here; every other member maps by name.
    /// </summary>
    private void ConfigureMappings()
    {
        // The maps keep the callbacks taken from this one instance, so its methods run each time a
        // map is applied, not while the profile is configured.
        var memberMappings = new MemberMappings();

        #region Application

        // LicensingInfo maps to two DTOs, each by name and independently of the other.
        CreateMap<LicensingInfo, LicenseProviderDto>();
        CreateMap<LicensingInfo, LicensingInfoDto>();
        CreateMap<IFeatureList, FeatureListDto>();
        // Only the two protection members are renamed; the rest of the policy maps by name.
        CreateMap<IAccountPolicy, AccountPolicyDto>()
            .ForMember(dest => dest.EnablePasswordProtection, options => options.MapFrom(src => src.UserInterfaceProtection))
            .ForMember(dest => dest.ProtectionPassword, options => options.MapFrom(src => src.UserInterfacePassword));
        CreateMap<Notification, ApplicationNotificationDto>();
        // The DTO names the bandwidths by their limit and unit, and the user's backup settings as
        // the monitored-files settings are named on the policy's interface.
        CreateMap<IClientPolicy, ClientPolicyDto>()
            .ForMember(dest => dest.UploadSpeedLimit, options => options.MapFrom(src => src.UploadBandwidth.Value))
            .ForMember(dest => dest.UploadSpeedLimitUnit, options => options.MapFrom(src => src.UploadBandwidth.Unit))
            .ForMember(dest => dest.DownloadSpeedLimit, options => options.MapFrom(src => src.DownloadBandwidth.Value))
            .ForMember(dest => dest.DownloadSpeedLimitUnit, options => options.MapFrom(src => src.DownloadBandwidth.Unit))
            .ForMember(dest => dest.BackupInstantExtensions, options => options.MapFrom(src => src.InstantBackupExtensionsFilter.Value))
            .ForMember(dest => dest.OverrideOrganizationSettings, options => options.MapFrom(src => src.OverrideOrganizationalBackupModeSettings));
        CreateMap<License, LicenseInformationDto>();
        CreateMap<LicenseItem, DetailedLicenseInformationDto>();
        CreateMap<DashboardData, DashboardDataDto>();
        CreateMap<KnownUserProfile, KnownUserProfileDto>();

        // A limit of zero or less gives an inactive bandwidth; the context is taken from the
        // factory when the first policy is mapped.
        CreateMap<ClientPolicyDto, ClientPolicy>()
            .ForMember(dest => dest.DownloadBandwidth, options => options.MapFrom(src => CreateBandwidth(src.DownloadSpeedLimit, src.DownloadSpeedLimitUnit)))
            .ForMember(dest => dest.UploadBandwidth, options => options.MapFrom(src => CreateBandwidth(src.UploadSpeedLimit, src.UploadSpeedLimitUnit)))
            .ForMember(dest => dest.MonitoredFilesBackupMode, options => options.MapFrom(src => src.BackupMode))
            .ForMember(dest => dest.MonitoredFilesBackupPeriod, options => options.MapFrom(src => src.BackupPeriod))
            .ForMember(dest => dest.MonitoredFilesBackupSchedule, options => options.MapFrom(src => src.BackupSchedule))
            .ForMember(dest => dest.MonitoredFilesBackupScheduleDays, options => options.MapFrom(src => src.BackupScheduleDays))
            .ForMember(dest => dest.OverrideOrganizationalBackupModeSettings, options => options.MapFrom(src => src.OverrideOrganizationSettings));

        #endregion

        #region Installation, folders, files

        CreateMap<Installation, InstallationResponseDto>();
        CreateMap<InstallationRequestDto, Installation>();
        CreateMap<AutomazitationInstallationRequestDto, Installation>();
        // ReverseMap also adds the InstallationFolderDto to Folder map, again by name.
        CreateMap<Folder, InstallationFolderDto>().ReverseMap();
        CreateMap<PaginationInformation, PaginationInfo>();
        CreateMap<ReinstallTaskResponse, ReinstallTaskDto>();
        CreateMap<RestoreTask, RestoreTaskDTO>();

        // The synch date, local existence and cloud existence come from MemberMappings callbacks;
        // the remaining members map by name.
        CreateMap<File, FileWithTransferStatusDto>()
            .ForMember(dest => dest.SynchedAt, memberMappings.MapSynchedAt)
            .ForMember(dest => dest.ExistsLocally, memberMappings.MapFileExists)
            .ForMember(dest => dest.ExistsInCloud, memberMappings.MapIsSynched);
        // A transfer item answers with its local file's fields, its cloud file's versions and itself
        // as the transfer status.
        CreateMap<FileTransferItem, FileWithTransferStatusDto>()
            .ForMember(dest => dest.Id, options => options.MapFrom(src => src.File.Id))
            .ForMember(dest => dest.Name, options => options.MapFrom(src => src.File.Name))
            .ForMember(dest => dest.Length, options => options.MapFrom(src => src.File.Length))
            .ForMember(dest => dest.Path, options => options.MapFrom(src => src.File.Path))
            .ForMember(dest => dest.SynchedAt, options => options.MapFrom(src => src.File.SynchedAt))
            .ForMember(dest => dest.ExistsInCloud, options => options.MapFrom(src => src.CloudFile != null))
            .ForMember(dest => dest.ActiveCloudVersions, options => options.MapFrom(src => src.CloudFile.Versions))
            .ForMember(dest => dest.TransferStatus, options => options.MapFrom(src => src))
            .ForMember(dest => dest.ExistsLocally, memberMappings.MapTransferItemExists);
        CreateMap<FileTransferItem, FileTransferItemDto>();
        // StatusId is cast to the cloud status enum by number, so an id with no named member still
        // maps to that number.
        CreateMap<FileVersionInfo, FileVersionDto>()
            .ForMember(dest => dest.Status, options => options.MapFrom(src => (Interoperability.Domains.Communication.Model.ApiContract.Status.CloudStatus)src.StatusId));
        CreateMap<FileVersion, FileVersionDto>();

        #endregion

        #region Archive, share

        // ArchiveInfo feeds three destinations, and this one copies by name.
        CreateMap<ArchiveInfo, ArchiveFolderListResponse>();
        // The status carries the archive's folder with the progress the archive service counted.
        CreateMap<ArchiveInfo, ArchiveStatusResponse>()
            .ForMember(dest => dest.Folder, options => options.MapFrom(src => src));
        // Path comes from the nested folder; the other members come from ArchiveInfo itself.
        CreateMap<ArchiveInfo, Models.Archive.FolderDto>()
            .ForMember(dest => dest.Path, options => options.MapFrom(src => src.Folder.Path));

        CreateMap<AddressBookInfo, AddressBookInfoDto>();
        // BookType is compared with the name Public, ignoring case. "PUBLIC" or "public" gives
        // Public, and any other text, such as "Shared", gives Personal.
        CreateMap<AddressBookCreateRequestInfoDto, AddressBookCreateRequestInfo>()
            .ForMember(x => x.BookType, opt => opt.MapFrom(src => src.BookType.Equals(nameof(BookType.Public), StringComparison.InvariantCultureIgnoreCase) ? BookType.Public : BookType.Personal));
        CreateMap<AddressBookSearchRequestInfoDto, AddressBookSearchRequestInfo>();
        CreateMap<Sharing, SharingDto>();
        // The share type and the expiry time are renamed; the rest maps by name.
        CreateMap<SharingRequestDto, SharingRequest>()
            .ForMember(dest => dest.Type, options => options.MapFrom(src => src.ShareType))
            .ForMember(dest => dest.ExpireDate, options => options.MapFrom(src => src.ExpireTime));
        CreateMap<ShareRelationRequestDto, ShareRelationRequest>();

        #endregion

        #region DatabaseBackup

        // The DTO names the server type and file path as the task DTO does (MapConnectionInfo).
        CreateMap<DatabaseConnectionInfoDto, DatabaseConnectionInfo>()
            .ForMember(dest => dest.ServerType, options => options.MapFrom(src => (DatabaseServerType)src.DatabaseType))
            .ForMember(dest => dest.DbPath, options => options.MapFrom(src => src.DatabaseFilePath));
        // An item's database is its id; its task, server and last status date stand under other names.
        CreateMap<DatabaseBackupItemInfo, DatabaseBackupItemSummaryDto>();
        // DatabaseId comes from the item's Id and TaskName from its task; the last update and
        // server name come from the status date and server address.
        CreateMap<DatabaseBackupItemInfo, DatabaseBackupItemDto>()
            .ForMember(dest => dest.DatabaseId, options => options.MapFrom(src => src.Id))
            .ForMember(dest => dest.TaskName, options => options.MapFrom(src => src.DatabaseBackupTask.TaskName))
            .ForMember(dest => dest.LastUpdate, options => options.MapFrom(src => src.StatusDate))
            .ForMember(dest => dest.ServerName, options => options.MapFrom(src => src.ServerAddress));
        CreateMap<DatabaseBackupTaskSummaryInfo, DatabaseBackupTaskSummaryInfoDto>();
        CreateMap<DatabaseBackupItemStatusInfo, DatabaseBackupItemStatusDto>();
        CreateMap<DatabaseBackupItemStatusInfo, DatabaseBackupItemHistoryDto>();
        CreateMap<FileVersion, DatabaseVersionDto>();
        // The database service reads the versions as Databases, the USN service as DatabasesToDownload;
        // a version's database is the backup item's cloud id of the versions route.
        CreateMap<DatabaseBackupDownloadRequestDto, DatabaseBackupDownloadRequestData>()
            .ForMember(dest => dest.Databases, options => options.MapFrom(src => src.DatabasesToDownload));
        // Each version's DatabaseId becomes the backup item's cloud id in the download item.
        CreateMap<DatabaseVersionDto, DatabaseBackupDownloadItemInfo>()
            .ForMember(dest => dest.DatabaseBackupItemCloudId, options => options.MapFrom(src => src.DatabaseId));
        // The transfer status is mapped only for the closed type over DatabaseBackupItemInfo.
        CreateMap<DataTransferStatus<DatabaseBackupItemInfo>, DatabaseBackupDownloadStatusDto>();

        // The task managers store a task without scheduling as a manual one.
        CreateMap<DatabaseBackupTaskInfo, DatabaseBackupTaskDto>()
            .ForMember(dest => dest.TaskSchedulingEnabled, options => options.MapFrom(src => src.ScheduleType != TaskScheduleType.Manual))
            .ForMember(dest => dest.DatabaseConnectionInfo, memberMappings.MapConnectionInfo)
            .ForMember(dest => dest.DatabasesToBackup, options => options.MapFrom(src => src.DatabaseList))
            .ForMember(dest => dest.ScheduleInfo, options => options.MapFrom(memberMappings.CreateScheduleInfo));
        // The connection and the schedule stand nested in the DTOs and flat in the requests.
        CreateMap<DatabaseConnectionInfoDto, DatabaseBackupTaskCreateRequestData>(MemberList.None)
            .ForMember(dest => dest.ServerType, options => options.MapFrom(src => (DatabaseServerType)src.DatabaseType));
        // With MemberList.None, configuration validation checks no destination member. Unlike the
        // create map there is no ServerType rule, so only same-named members are copied.
        CreateMap<DatabaseConnectionInfoDto, DatabaseBackupTaskUpdateRequestData>(MemberList.None);
        // Days and Months are ignored here because the outer task maps set them from the
        // schedule's lists.
        CreateMap<TaskScheduleInfoDto, DatabaseBackupTaskCreateRequestData>(MemberList.None)
            .ForMember(dest => dest.CronString, options => options.MapFrom(src => src.ScheduleCronString))
            .ForMember(dest => dest.Days, options => options.Ignore())
            .ForMember(dest => dest.Months, options => options.Ignore());
        CreateMap<TaskScheduleInfoDto, DatabaseBackupTaskUpdateRequestData>(MemberList.None)
            .ForMember(dest => dest.CronString, options => options.MapFrom(src => src.ScheduleCronString))
            .ForMember(dest => dest.Days, options => options.Ignore())
            .ForMember(dest => dest.Months, options => options.Ignore());

        // IncludeMembers maps the nested connection and schedule into the flat request through the
        // two helper maps above. The database list, days and months are then set by the
        // MemberMappings callbacks for create.
        CreateMap<DatabaseBackupTaskDto, DatabaseBackupTaskCreateRequestData>()
            .IncludeMembers(src => src.DatabaseConnectionInfo, src => src.ScheduleInfo)
            .ForMember(dest => dest.DatabaseList, memberMappings.MapDatabaseNamesForCreate)
            .ForMember(dest => dest.Days, memberMappings.MapDaysForCreate)
            .ForMember(dest => dest.Months, memberMappings.MapMonthsForCreate);
        // The update request is built the same way, with the update callbacks.
        CreateMap<DatabaseBackupTaskDto, DatabaseBackupTaskUpdateRequestData>()
            .IncludeMembers(src => src.DatabaseConnectionInfo, src => src.ScheduleInfo)
            .ForMember(dest => dest.DatabaseList, memberMappings.MapDatabaseNamesForUpdate)
            .ForMember(dest => dest.Days, memberMappings.MapDaysForUpdate)
            .ForMember(dest => dest.Months, memberMappings.MapMonthsForUpdate);

        #endregion

        #region Automatization

        // The database tasks of appconfig.json: the connection and the schedule stand nested in the
        // DTO and flat in the requests, as for DatabaseBackupTaskDto above.
        CreateMap<AutomatizationDatabaseConnectionInfoDto, DatabaseConnectionInfo>()
            .ForMember(dest => dest.ServerType, options => options.MapFrom(src => (DatabaseServerType)src.DatabaseType))
            .ForMember(dest => dest.DbPath, options => options.MapFrom(src => src.DatabaseFilePath));
        // Id is renamed to DatabaseId; the rest maps by name.
        CreateMap<DatabaseBackupItemInfo, AutomatizationDatabaseBackupItemSummaryDto>()
            .ForMember(dest => dest.DatabaseId, options => options.MapFrom(src => src.Id));
        // The connection DTO is built inline from the task's flat fields, and DatabaseType takes
        // the numeric value of ServerType.
        CreateMap<DatabaseBackupTaskInfo, AutomatizationDatabaseBackupTaskDto>()
            .ForMember(dest => dest.TaskSchedulingEnabled, options => options.MapFrom(src => src.ScheduleType != TaskScheduleType.Manual))
            .ForMember(dest => dest.DatabasesToBackup, options => options.MapFrom(src => src.DatabaseList))
            .ForMember(dest => dest.DatabaseConnectionInfo, options => options.MapFrom(
                src => new AutomatizationDatabaseConnectionInfoDto()
                {
                    DatabaseType = (int)src.ServerType,
                    ServerAddress = src.ServerAddress,
                    UserName = src.UserName,
                    Password = src.Password,
                    DatabaseFilePath = src.DatabaseFilePath
                }));
        // As for the interactive DTO, DatabaseType is cast to DatabaseServerType here, while the
        // update map below copies by name only.
        CreateMap<AutomatizationDatabaseConnectionInfoDto, DatabaseBackupTaskCreateRequestData>(MemberList.None)
            .ForMember(dest => dest.ServerType, options => options.MapFrom(src => (DatabaseServerType)src.DatabaseType));
        CreateMap<AutomatizationDatabaseConnectionInfoDto, DatabaseBackupTaskUpdateRequestData>(MemberList.None);
        // The cron string maps under its request name; days and months are left to the outer maps.
        CreateMap<AutomatizationTaskScheduleInfoDto, DatabaseBackupTaskCreateRequestData>(MemberList.None)
            .ForMember(dest => dest.CronString, options => options.MapFrom(src => src.ScheduleCronString))
            .ForMember(dest => dest.Days, options => options.Ignore())
            .ForMember(dest => dest.Months, options => options.Ignore());
        CreateMap<AutomatizationTaskScheduleInfoDto, DatabaseBackupTaskUpdateRequestData>(MemberList.None)
            .ForMember(dest => dest.CronString, options => options.MapFrom(src => src.ScheduleCronString))
            .ForMember(dest => dest.Days, options => options.Ignore())
            .ForMember(dest => dest.Months, options => options.Ignore());
        // Only the names of the selected databases are sent in the requests.
        CreateMap<AutomatizationDatabaseBackupTaskDto, DatabaseBackupTaskCreateRequestData>()
            .IncludeMembers(src => src.DatabaseConnectionInfo, src => src.ScheduleInfo)
            .ForMember(x => x.DatabaseList, opt => opt.MapFrom(source => source.DatabasesToBackup.Select(database => database.DatabaseName)))
            .ForMember(x => x.Days, opt => opt.MapFrom(src => string.Join(',', src.ScheduleInfo.Days)))
            .ForMember(x => x.Months, opt => opt.MapFrom(src => string.Join(',', src.ScheduleInfo.Months)));
        // string.Join makes a comma list of the schedule values: days 1 and 15 give "1,15", and an
        // empty list gives an empty string.
        CreateMap<AutomatizationDatabaseBackupTaskDto, DatabaseBackupTaskUpdateRequestData>()
            .IncludeMembers(src => src.DatabaseConnectionInfo, src => src.ScheduleInfo)
            .ForMember(x => x.DatabaseList, opt => opt.MapFrom(source => source.DatabasesToBackup.Select(database => database.DatabaseName)))
            .ForMember(x => x.Days, opt => opt.MapFrom(source => string.Join(',', source.ScheduleInfo.Days)))
            .ForMember(x => x.Months, opt => opt.MapFrom(source => string.Join(',', source.ScheduleInfo.Months)));

        #endregion

        #region USN database backup

        CreateMap<UsnDatabaseData, USNDatabaseDataDto>();
        CreateMap<UsnDbBackupTaskSummary, USNDbBackupTaskSummaryDto>();
        // The flat server address, database names and new-database flag form a one-element server
        // list. The schedule comes from CreateScheduleInfo, called directly with null as its
        // second argument.
        CreateMap<DatabaseBackupTaskInfo, UsnDbBackupTaskDto>()
            .ForMember(dest => dest.TaskSchedulingEnabled, options => options.MapFrom(src => src.ScheduleType != TaskScheduleType.Manual))
            .ForMember(dest => dest.USNDbBackupServerList, options => options.MapFrom(src => new List<USNDbBackupServerDto>
            {
                new() { ServerAddress = src.ServerAddress, DatabaseNameList = src.DatabaseList.Select(database => database.DatabaseName).ToList(), BackupNewDbs = src.BackupNewDatabases }
            }))
            .ForMember(dest => dest.ScheduleInfo, options => options.MapFrom(src => memberMappings.CreateScheduleInfo(src, null)));
        // The requests hold one server: the first of the DTO's server list.
        CreateMap<UsnDbBackupTaskDto, DatabaseBackupTaskCreateRequestData>()
            .IncludeMembers(src => src.ScheduleInfo)
            .ForMember(dest => dest.ServerAddress, options => options.MapFrom(src => src.USNDbBackupServerList.FirstOrDefault().ServerAddress))
            .ForMember(dest => dest.DatabaseList, options => options.MapFrom(src => src.USNDbBackupServerList.FirstOrDefault().DatabaseNameList))
            .ForMember(dest => dest.BackupNewDatabases, options => options.MapFrom(src => src.USNDbBackupServerList.FirstOrDefault().BackupNewDbs))
            .ForMember(dest => dest.Days, options => options.MapFrom(src => string.Join(',', src.ScheduleInfo.Days)))
            .ForMember(dest => dest.Months, options => options.MapFrom(src => string.Join(',', src.ScheduleInfo.Months)));
        // Only ScheduleInfo is included, since there is no nested connection DTO; the server
        // fields are read from the first list entry, as in the create map.
        CreateMap<UsnDbBackupTaskDto, DatabaseBackupTaskUpdateRequestData>()
            .IncludeMembers(src => src.ScheduleInfo)
            .ForMember(dest => dest.ServerAddress, options => options.MapFrom(src => src.USNDbBackupServerList.FirstOrDefault().ServerAddress))
            .ForMember(dest => dest.DatabaseList, options => options.MapFrom(src => src.USNDbBackupServerList.FirstOrDefault().DatabaseNameList))
            .ForMember(dest => dest.BackupNewDatabases, options => options.MapFrom(src => src.USNDbBackupServerList.FirstOrDefault().BackupNewDbs))
            .ForMember(dest => dest.Days, options => options.MapFrom(src => string.Join(',', src.ScheduleInfo.Days)))
            .ForMember(dest => dest.Months, options => options.MapFrom(src => string.Join(',', src.ScheduleInfo.Months)));
        // Unlike the DatabaseBackupItemDto map, Id is not renamed to DatabaseId here.
        CreateMap<DatabaseBackupItemInfo, UsnDbBackupItemDto>()
            .ForMember(dest => dest.TaskName, options => options.MapFrom(src => src.DatabaseBackupTask.TaskName))
            .ForMember(dest => dest.LastUpdate, options => options.MapFrom(src => src.StatusDate))
            .ForMember(dest => dest.ServerName, options => options.MapFrom(src => src.ServerAddress));
        CreateMap<DatabaseBackupItemStatusInfo, UsnDatabaseBackupItemHistoryDto>();
        // Restore orders and their items map by name.
        CreateMap<RestoreOrder, RestoreOrderDto>();
        CreateMap<RestoreOrderItem, RestoreOrderItemDto>();

        #endregion
    }

    /// <summary>
    /// Because limit is unsigned, only 0 gives an inactive bandwidth. For example, 0 gives inactive
    /// with limit 0, and 512 gives active with limit 512 in the given unit.
    /// </summary>
    private Bandwidth CreateBandwidth(ulong limit, BandwidthUnit unit)
    {
        // This runs inside MapFrom expressions, so at map time, and Initialize is called before
        // every use of _commonContext.
        Initialize();
        // The factory gets the active flag, the limit and the unit, in that order.
        return _commonContext.ObjectFactory.CreateBandwidth(limit > 0, limit, unit);
    }
}
