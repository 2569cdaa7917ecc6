/*
 * Registers the AutoMapper conversions between the web interface models of the API service and the
 * agent's domain models, along with one private value resolver for address book types. Most pairs
 * copy members by matching names. Enums usually go out as their names or as plain ints and come
 * back through casts, case-sensitive or case-insensitive parsing, or the nested resolver. Schedule
 * day and month lists are flattened into comma-separated strings for task requests. Some members
 * are ignored, which leaves them at their default on the destination so other code can fill them.
 * All maps are registered once, in the constructor, and AutoMapper applies them whenever the
 * matching source and destination pair is mapped.
 */
using AutoMapper;
using Sytetor.Backup.Desktop.APIService.Models;
using Sytetor.Backup.Desktop.APIService.Models.ApplicationSettings;
using Sytetor.Backup.Desktop.APIService.Models.Archive;
using Sytetor.Backup.Desktop.APIService.Models.Archive.ArchiveRule;
using Sytetor.Backup.Desktop.APIService.Models.Archive.ArchiveRule.RuleTypes;
using Sytetor.Backup.Desktop.APIService.Models.Archive.ArchiveRule.TimeCriteria;
using Sytetor.Backup.Desktop.APIService.Models.Archive.ArchiveSetting;
using Sytetor.Backup.Desktop.APIService.Models.Authentication;
using Sytetor.Backup.Desktop.APIService.Models.Authentication.User;
using Sytetor.Backup.Desktop.APIService.Models.Authentication.UserRole;
using Sytetor.Backup.Desktop.APIService.Models.Cloud;
using Sytetor.Backup.Desktop.APIService.Models.Cloud.Share;
using Sytetor.Backup.Desktop.APIService.Models.Common;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.ItemPath;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Restore;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.TwoWay;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.TwoWay.BackupDetails;
using Sytetor.Backup.Desktop.APIService.Models.Email;
using Sytetor.Backup.Desktop.APIService.Models.Email.Automatization;
using Sytetor.Backup.Desktop.APIService.Models.FolderBackup;
using Sytetor.Backup.Desktop.APIService.Models.FolderBackup.IncludedFolder;
using Sytetor.Backup.Desktop.APIService.Models.FolderBackup.IncludedFolder.TimeCriteria;
using Sytetor.Backup.Desktop.APIService.Models.Home;
using Sytetor.Backup.Desktop.APIService.Models.Home.BackupGrid;
using Sytetor.Backup.Desktop.APIService.Models.Home.UnitInformationGrid;
using Sytetor.Backup.Desktop.APIService.Models.Integration;
using Sytetor.Backup.Desktop.APIService.Models.Integration.DriveManager;
using Sytetor.Backup.Desktop.APIService.Models.Log;
using Sytetor.Backup.Desktop.APIService.Models.Log.History;
using Sytetor.Backup.Desktop.APIService.Models.LoginModel;
using Sytetor.Backup.Desktop.APIService.Models.PolicyCenter;
using Sytetor.Backup.Desktop.APIService.Models.PolicyCenter.Backup;
using Sytetor.Backup.Desktop.APIService.Models.PolicyCenter.History;
using Sytetor.Backup.Desktop.APIService.Models.PolicyCenter.Rule;
using Sytetor.Backup.Desktop.APIService.Models.PolicyCenter.Rule.RuleTypes;
using Sytetor.Backup.Desktop.APIService.Models.PolicyCenter.Rule.Timetable;
using Sytetor.Backup.Desktop.APIService.Models.Restore;
using Sytetor.Backup.Desktop.APIService.Models.Share;
using Sytetor.Backup.Desktop.APIService.Models.SystemResource.DriveManager;
using Sytetor.Backup.Desktop.APIService.Models.USNDatabaseBackup;
using Sytetor.Backup.Desktop.APIService.Models.VersionManager;
using Sytetor.Backup.Desktop.APIService.Models.VersionManager.VSS;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.ApplicationSettings;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Archive;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Archive.ArchiveRule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Archive.ArchiveRule.RuleTypes;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Archive.ArchiveRule.TimeCriteria;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Authentication;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Authentication.User;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Authentication.UserRole;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Automatization;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Email;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Email.Automatization;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.FolderBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.FolderBackup.IncludedFolder;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Home;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Home.BackupGrid;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Home.UnitInformationGrid;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Integration;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Integration.DriveManager;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Log;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Log.History;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Login;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.PolicyCenter;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.PolicyCenter.Backup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.PolicyCenter.History;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.PolicyCenter.Rule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.PolicyCenter.Rule.RuleTypes;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.PolicyCenter.Rule.Timetable;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Restore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.SystemResource.DriveManager;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.VersionManager;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.VersionManager.VSS;
using Sytetor.Backup.Desktop.Interoperability.Domains.Cloud.Model.Share;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.UsnBackupTask;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Model.DriveManager;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Model;
using Sytetor.Backup.Desktop.APIService.Models.Installation;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;
using System.Linq;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.DatabaseBackupListTask;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.ApiContracts.EmailListTask;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Responses;
using Sytetor.Backup.Desktop.APIService.Models.USNBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.USNBackup.ApiContracts.USNListTask;
using Sytetor.Backup.Desktop.Interoperability.Domains.USNBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.SchedulerRemove.Model;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.SchedulerRemove;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.UsnFile;
namespace Sytetor.Backup.Desktop.APIService.TypeMappings;

public partial class ApiServiceTypeMappingProfile : Profile
{
    /// <summary>
    /// Registers every two-way translation between the web interface objects and the agent's
    /// internal models. Members not configured here map by matching names, so renaming a property
    /// on either side silently changes what gets copied.
    /// </summary>
    public ApiServiceTypeMappingProfile()
    {
        #region Share

        // SharingDto -> SharingInfo
        CreateMap<SharingDto, SharingInfo>();

        // SharingRequestDto -> SharingCreateRequestData
        CreateMap<SharingRequestDto, SharingCreateRequestData>();

        // AddressBookInfo -> AddressBookInfoDto
        CreateMap<AddressBookInfo, AddressBookInfoDto>()
            .ForMember(x => x.BookType, opt => opt.MapFrom(src => (int)src.BookType));

        // AddressBookCreateRequestInfoDto -> AddressBookCreateRequestInfo
        CreateMap<AddressBookCreateRequestInfoDto, AddressBookCreateRequestInfo>()
            .ForMember(x => x.BookType, opt => opt.MapFrom<BookTypeResolver>());

        // AddressBookSearchRequestInfoDto -> AddressBookSearchRequestInfo
        CreateMap<AddressBookSearchRequestInfoDto, AddressBookSearchRequestInfo>()
            .ForMember(x => x.Type, opt => opt.MapFrom<BookTypeResolver>());

        // ShareRelationRequestDto -> ShareRelationRequestData
        CreateMap<ShareRelationRequestDto, ShareRelationRequestData>();


        #endregion

        #region Log
        //Backup History Table
        // BackupHistoryWithDetailsModel -> LogItemDto
        CreateMap<BackupHistoryWithDetailsModel, LogItemDto>();
        // LogFilterRequestDto -> LogFilterData
        CreateMap<LogFilterRequestDto, LogFilterData>()
            .ForMember(x => x.ManuelStatus, opt => opt.MapFrom(src => src.ManuelStatus))
            .ForMember(x => x.OperationType, opt => opt.MapFrom(src => src.OperationType));
        #endregion

        #region Backup-Grid/History-Screen

        // BackupGridItemSummaryDto -> BackupGridItemSummary
        CreateMap<BackupGridItemSummaryDto, BackupGridItemSummary>();

        // BackupGridItemSummary -> BackupGridItemSummaryDto
        CreateMap<BackupGridItemSummary, BackupGridItemSummaryDto>()
            .ForMember(x => x.TaskStatusText, opt => opt.MapFrom(src => src.TaskStatus.ToString()))
            .ForMember(x => x.TaskType,opt=>opt.MapFrom(src=> src.TaskType.ToString()))
            .ForMember(x => x.TaskScheduleType, opt => opt.MapFrom<BackupTaskScheduleTypeResolver>())
            .ForMember(x => x.NextExecutionTime, opt => opt.MapFrom(src => src.NextExecutionTime))
            .ForMember(x => x.LastExecutionTime, opt => opt.MapFrom(src => src.LastExecutionTime))
            .ForMember(x => x.LastExecutionDuration, opt => opt.MapFrom(src => src.LastExecutionDuration))
            .ForMember(x => x.PortalConnection, opt => opt.Ignore());
    
        // BackupGridInfoDto -> BackupGridInfo
        CreateMap<BackupGridInfoDto, BackupGridInfo>();

        // BackupGridInfo -> BackupGridInfoDto
        CreateMap<BackupGridInfo, BackupGridInfoDto>()
            .ForMember(x => x.TotalRowCount, opt => opt.MapFrom(src => src.TotalRowCount))
            .ForMember(x => x.TotalPageCount, opt => opt.MapFrom(src => src.TotalPageCount));

        #endregion

        #region EmailBackup

        // List
        CreateMap<EmailTaskListViewData, EmailTaskListViewDataDto>()
            .ForMember(x => x.Status, opt => opt.MapFrom(src => src.TaskStatus.ToString()))
            .ForMember(x=>x.Type,opt=>opt.MapFrom(src=>src.Type.ToString()))
            .ForMember(x => x.PortalConnection, opt => opt.Ignore())
            .ForMember(x=>x.LastExecutionTime, opt=>opt.Ignore());

        #endregion

        #region DatabaseBackup

        // The server type travels as a plain int. The reverse map casts it back without a range
        // check, so an unknown number becomes an undefined DatabaseType value.
        CreateMap<DatabaseBackupTaskInfo, ServerDatabaseList>()
            .ForMember(x => x.ServerType, opt => opt.MapFrom(src => (int)src.ServerType));

        // Paired with the map above, a defined DatabaseType survives the trip to int and back
        // unchanged. Every other member of ServerDatabaseList and DatabaseBackupTaskInfo is
        // matched by name in both directions, so a rename on one side drops that member silently.
        CreateMap<ServerDatabaseList, DatabaseBackupTaskInfo>()
            .ForMember(x => x.ServerType, opt => opt.MapFrom(src => (DatabaseType)src.ServerType));

        // The database type and task status go out as their enum names, and the schedule type
        // comes from DbBackupTaskScheduleTypeResolver. PortalConnection is ignored, so this map
        // never sets it and the destination keeps its default.
        CreateMap<DatabaseBackupSummaryData, DatabaseBackupSummaryDto>()
            .ForMember(x=>x.DatabaseType,opt=>opt.MapFrom(src=>src.DatabaseType.ToString()))
            .ForMember(x=>x.TaskScheduleType, opt=>opt.MapFrom<DbBackupTaskScheduleTypeResolver>())
            .ForMember(x=>x.TaskStatus,opt=>opt.MapFrom(src=>src.TaskStatus.ToString()))
            .ForMember(x=>x.PortalConnection,opt=>opt.Ignore());

        // ServerType goes out as an int, while TaskType and DatabaseBackupType go out as names.
        // The reverse map below reads TaskType through ToUpper, so a name written here must still
        // resolve to the same member after upper-casing. TaskConfirmationWindowLocalizationText is
        // ignored and is never filled by this map.
        CreateMap<DatabaseBackupTaskInfo, DatabaseBackupTaskDto>()
            .ForMember(x => x.ServerType, opt => opt.MapFrom(src => (int)src.ServerType))
            .ForMember(x => x.TaskType, opt => opt.MapFrom(src => src.TaskType.ToString()))
            .ForMember(x => x.DatabaseBackupType, opt => opt.MapFrom(src => src.DatabaseBackupType.ToString()))
            .ForMember(x=>x.TaskConfirmationWindowLocalizationText,opt=>opt.Ignore());

        // TaskType is upper-cased before it reaches the enum property, so the interface may send
        // it in any letter case.
        CreateMap<DatabaseBackupTaskDto, DatabaseBackupTaskInfo>()
            .ForMember(x => x.ServerType, opt => opt.MapFrom(src => (DatabaseType)src.ServerType))
            .ForMember(x => x.TaskType, opt => opt.MapFrom(src => src.TaskType.ToUpper()))
            .ForMember(x => x.DatabaseBackupType, opt => opt.MapFrom<DatabaseBackupTypeResolver>());                 

        // Days and Months are joined with commas; for example, two day entries 1 and 15 become
        // "1,15", and an empty list becomes an empty string. Unlike the DTO-based update map
        // below, DatabasesToBackup is not configured here and is matched by name.
        CreateMap<DatabaseBackupTaskInfo, DatabaseBackupTaskCreateRequestData>()
                .ForMember(x => x.ServerType, opt => opt.MapFrom(src => (int)src.ServerType))
                .ForMember(x => x.TaskType, opt => opt.MapFrom(src => src.TaskType.ToString()))
                .ForMember(x => x.DatabaseBackupType, opt => opt.MapFrom(src => src.DatabaseBackupType.ToString()))
                .ForMember(
            x => x.Days,
            opt =>
                opt.MapFrom(src => string.Join(',', src.ScheduleInfo.Days))
            )
        .ForMember(
            x => x.Months,
            opt =>
                opt.MapFrom(src => string.Join(',', src.ScheduleInfo.Months))
        );
        
        // DatabasesToBackup receives only the database names from DatabasesToBackup, not the
        // full items.
        CreateMap<DatabaseBackupTaskDto, DatabaseBackupTaskUpdateRequestData>()
            .ForMember(
                x => x.DatabasesToBackup,
                opt =>
                    opt.MapFrom(source => source.DatabasesToBackup.Select(database => database.DatabaseName)))
            .ForMember(
            x => x.Days,
            opt =>
                opt.MapFrom(src => string.Join(',', src.ScheduleInfo.Days))
            )
        .ForMember(
            x => x.Months,
            opt =>
                opt.MapFrom(src => string.Join(',', src.ScheduleInfo.Months))
        );
            
        // The destination DatabaseType is filled from DatabaseBackupType, not from ServerType.
        // Swapping these two would change which enum the file database info carries.
        CreateMap<DatabaseBackupTaskInfo, FileDatabaseDataInfo>()
            .ForMember(x => x.DatabaseType, opt => opt.MapFrom(src => src.DatabaseBackupType));

        // Every enum here goes out as its name for display. The grid cannot send these values back
        // through this map.
        CreateMap<DatabaseBackupListViewData, DatabaseBackupTaskSummaryDto>()
            .ForMember(x => x.ServerType, opt => opt.MapFrom(src => src.DatabaseType.ToString()))
            .ForMember(x => x.ScheduleType, opt => opt.MapFrom(src => src.TaskScheduleType.ToString()))
            .ForMember(x => x.TaskStatus, opt => opt.MapFrom(src => src.TaskStatus.ToString()))
            .ForMember(x => x.PortalConnection, opt => opt.Ignore());

        // Inbound restore order item: every member is matched by name, with no text fields parsed
        // back.
        CreateMap<RestoreOrderItemDto, RestoreOrderItemInfo>();
        // Outbound restore order item: StatusText carries the Status enum name for display, and
        // the remaining members copy by name.
        CreateMap<RestoreOrderItemInfo, RestoreOrderItemDto>()
            .ForMember(x => x.StatusText, opt => opt.MapFrom(src => src.Status.ToString()));
        // Inbound restore order: members copy by name, and the status text added on the way out is
        // not read back.
        CreateMap<RestoreOrderDto, RestoreOrderInfo>();
        // Outbound restore order: StatusText and TypeText hold the names of Status and Type. These
        // are display strings next to the original values, which still copy by name.
        CreateMap<RestoreOrderInfo, RestoreOrderDto>()
            .ForMember(x => x.StatusText, opt => opt.MapFrom(src => src.Status.ToString()))
            .ForMember(x => x.TypeText, opt => opt.MapFrom(src => src.Type.ToString()));

        // DatabaseData crosses in both directions with pure name matching, so the two types must
        // keep identical member names for values to survive a round trip.
        CreateMap<DatabaseDataDto, DatabaseData>();
        // Mirror of the previous map, with nothing configured by hand.
        CreateMap<DatabaseData, DatabaseDataDto>();

        // DescriptionText is listed explicitly, while the remaining matching members map by name.
        CreateMap<DatabaseBackupHistory, DatabaseBackupHistoryDto>()
            .ForMember(x => x.TaskTypeText, opt => opt.MapFrom(src => src.TaskType.ToString()))
            .ForMember(x => x.DatabaseTypeText, opt => opt.MapFrom(src => src.DatabaseType.ToString()))
            .ForMember(x => x.DescriptionText, opt => opt.MapFrom(src => src.DescriptionText))
            .ForMember(x => x.PortalConnection, opt => opt.Ignore());

        // Enum.Parse is case sensitive and throws on an unknown or null name. Each text field must
        // exactly match an enum member name.
        CreateMap<DatabaseBackupHistoryDto, DatabaseBackupHistory>()
            .ForMember(x => x.TaskType, opt => opt.MapFrom(src => Enum.Parse<DatabaseBackupTaskType>(src.TaskType)))
            .ForMember(x => x.TaskStarter, opt => opt.MapFrom(src => Enum.Parse<TaskStarter>(src.TaskStarter)))
            .ForMember(x => x.DatabaseType, opt => opt.MapFrom(src => Enum.Parse<DatabaseType>(src.DatabaseType)))
            .ForMember(x => x.FinalTaskResult, opt => opt.MapFrom(src => Enum.Parse<BackupResult>(src.FinalTaskResult)));

        #endregion

        #region Restore

        // The relation type is lower-cased for the interface, for example a member named FILE
        // becomes "file". The reverse map upper-cases it before parsing, so both directions must
        // agree on this casing.
        CreateMap<RestorePathInfo, RestorePathDto>()
            .ForMember(
            x => x.RelationType,
                opt => opt.MapFrom(src => src.RelationType.ToString().ToLower()));
        // Only names whose upper-case form matches a RestoreElementType member parse.
        // LocalRestorePath is ignored, so it is never taken from interface input.
        CreateMap<RestorePathDto, RestorePathInfo>()
            .ForMember(
                x => x.RelationType,
                opt => opt.MapFrom(src => Enum.Parse<RestoreElementType>(src.RelationType.ToUpper())))
            .ForMember(
                x => x.LocalRestorePath,
                opt => opt.Ignore());
        #endregion

        #region Restore-Schedule
        // StartTime and EndDateTime are formatted with the current culture's default ToString. A
        // null EndDateTime yields an empty string.
        CreateMap<RestoreSchedule, RestoreScheduleDto>()
            .ForMember(x => x.TaskScheduleType, opt => opt.MapFrom(src => src.TaskScheduleType.ToString()))
            .ForMember(x => x.RestoreFolder, opt => opt.MapFrom(src => src.RestorePath))
            .ForMember(x => x.RestoreTaskStatusText, opt => opt.MapFrom(src => src.RestoreTaskStatus.ToString()))
            .ForMember(x => x.RestoreTypeText, opt => opt.MapFrom(src => src.RestoreType.ToString()))
            .ForMember(x => x.ScheduleInfoSummaryText, opt => opt.MapFrom(src => src.ScheduleInfoSummaryText))
            .ForMember(x => x.StartDateText, opt => opt.MapFrom(src => src.StartTime.ToString()))
            .ForMember(x => x.EndDateText, opt => opt.MapFrom(src => src.EndDateTime.ToString()))
            .ForMember(x => x.PortalConnection, opt => opt.Ignore());

        // These enum parses ignore case, unlike the history map above. An empty EndDateText
        // becomes a null end date, while StartDateText must always parse or DateTime.Parse throws.
        CreateMap<RestoreScheduleDto, RestoreSchedule>()
            .ForMember(x => x.TaskScheduleType, opt => opt.MapFrom(src => Enum.Parse<BackupTaskTypeEnum>(src.TaskScheduleType, true)))
            .ForMember(x => x.RestoreTaskStatus, opt => opt.MapFrom(src => Enum.Parse<RestoreTaskStatusEnum>(src.RestoreTaskStatus, true)))
            .ForMember(x => x.RestoreType, opt => opt.MapFrom(src => Enum.Parse<RestoreTypeEnum>(src.RestoreType, true)))
            .ForMember(x => x.ScheduleInfo,
                opt => opt.MapFrom(src => CustomTaskScheduleInfo.FromText(src.ScheduleInfoText)))
            .ForMember(x => x.StartTime, opt => opt.MapFrom(src => DateTime.Parse(src.StartDateText)))
            .ForMember(x => x.EndDateTime, opt => opt.MapFrom(src =>
                string.IsNullOrEmpty(src.EndDateText) ? (DateTime?)null : DateTime.Parse(src.EndDateText)));

        // Uses the same lower-casing as the RestorePathInfo map above. That keeps the relation
        // type text in a form the upper-casing RestorePathDto to RestorePathInfo map can parse
        // again.
        CreateMap<RestorePath, RestorePathDto>()
            .ForMember(
                x => x.RelationType,
                opt => opt.MapFrom(
                    src => src.RelationType.ToString().ToLower()
                )
            );

        #endregion

        #region Version-Manager-Backup

        // File cloud backup items map by name only, so any member missing on the DTO is simply
        // dropped.
        CreateMap<VersionManagerBackupItemInformation, VersionManagerFileCloudBackupItemDataInfoDto>();
        // The split item information is paired with the folder DTO, and members are matched by
        // name.
        CreateMap<VersionManagerSplitBackupItemInformation, VersionManagerFolderCloudBackupItemDataInfoDto>();

        #endregion

        #region Version-Manager-Backup

        // The grid request travels inward with every member matched by name, including any paging
        // or filter fields it carries.
        CreateMap<VersionManagerBackupGridRequestInfoDto, VersionManagerBackupGridRequestData>();

        #endregion

        #region FileHistory

        // File history grid data goes out to the interface with no configured members, so
        // everything is matched by name.
        CreateMap<FileHistoryGridInfo, FileHistoryGridInfoDto>();

        #endregion

        #region USNDatabaseBackup

        // The server list is mapped by differing member names. Each element therefore needs its
        // own map from USNDbBackupServerDto.
        CreateMap<UsnDbBackupTaskDto, UsnDbBackupTask>()
            .ForMember(
                x => x.ToBackupServerList,
                opt => opt.MapFrom(source =>
                    source.USNDbBackupServerList)
            );

        // Each server is rebuilt by hand into a new USNDbBackupServerDto, so only ServerAddress,
        // BackupNewDbs and the database names reach the DTO. DatabaseNameList is a new list copied
        // from DbNames, so adding to or removing from the DTO list leaves the task's DbNames
        // unchanged.
        CreateMap<UsnDbBackupTask, UsnDbBackupTaskDto>()
            .ForMember(
                x => x.USNDbBackupServerList,
                opt => opt.MapFrom(
                    source => source.ToBackupServerList.Select(server => new USNDbBackupServerDto()
                    {
                        ServerAddress = server.ServerAddress,
                        BackupNewDbs = server.BackupNewDbs,
                        DatabaseNameList = new List<string>(server.DbNames)
                    }))
            );
        
        // ItemsCount is display text: the count followed by a fixed suffix, for example 3 becomes
        // "3 Sunucu".
        CreateMap<UsnDbBackupItemDataSummary, USNDbBackupTaskSummaryDto>()
            .ForMember(
                x => x.ItemsCount,
                opt => opt.MapFrom(
                    source => source.BackupItemCount + " Sunucu")
            );

        #endregion
        
        #region Restore Order

        // The restore order DTO is converted to the information model by name matching, alongside
        // the RestoreOrderInfo map registered earlier.
        CreateMap<RestoreOrderDto, RestoreOrderInformation>();
        // Item-level counterpart of the previous map, also matched purely by name.
        CreateMap<RestoreOrderItemDto, RestoreOrderItemInformation>();

        #endregion
        
        #region Automatization

        // Only the names of the selected databases are sent in the create request, not the full
        // item objects.
        CreateMap<AutomatizationDatabaseBackupTaskDto, DatabaseBackupTaskCreateRequestData>()
            .ForMember(
                x => x.DatabasesToBackup,
                opt =>
                    opt.MapFrom(source => source.DatabasesToBackup.Select(database => database.DatabaseName)))
            .ForMember(
            x => x.Days,
            opt =>
                opt.MapFrom(src => string.Join(',', src.ScheduleInfo.Days))
            )
        .ForMember(
            x => x.Months,
            opt =>
                opt.MapFrom(src => string.Join(',', src.ScheduleInfo.Months))
        );

        // Mirrors the create request map above line for line: database items are reduced to their
        // names, and Days and Months are comma-joined. A change to one of these two maps normally
        // has to be repeated in the other, or create and update requests will disagree.
        CreateMap<AutomatizationDatabaseBackupTaskDto, DatabaseBackupTaskUpdateRequestData>()
            .ForMember(
                x => x.DatabasesToBackup,
                opt =>
                    opt.MapFrom(source => source.DatabasesToBackup.Select(database => database.DatabaseName)))
            .ForMember(
            x => x.Days,
            opt =>
                opt.MapFrom(source => string.Join(',', source.ScheduleInfo.Days))
            )
        .ForMember(
            x => x.Months,
            opt =>
                opt.MapFrom(source => string.Join(',', source.ScheduleInfo.Months))
        );
        
        // The server type is taken from the nested connection info, cast from int without a range
        // check.
        CreateMap<AutomatizationDatabaseBackupTaskDto, DatabaseBackupTaskInfo>()
            .ForMember(x => x.ServerType, opt => opt.MapFrom(src => (DatabaseType)src.ConnectionInfo.DatabaseType))
            .ForMember(x => x.ConnectionInfo, opt => opt.MapFrom(src => src.ConnectionInfo))
            .ForMember(x => x.TaskType, opt => opt.MapFrom<DatabaseBackupTaskTypeResolver>())
            .ForMember(x => x.DatabaseBackupType, opt => opt.MapFrom<DatabaseBackupTypeResolver>());


        // Automatization database summaries become DatabaseData by name matching.
        CreateMap<AutomatizationDatabaseBackupItemSummaryDto, DatabaseData>();
        // Schedule info from the automatization DTO is copied by name into CustomTaskScheduleInfo.
        CreateMap<AutomatizationTaskScheduleInfoDto, CustomTaskScheduleInfo>();
        // Provides the conversion for a nested AutomatizationDatabaseConnectionInfoDto when the
        // destination member is a DatabaseConnectionInfo, such as the ConnectionInfo member copied
        // in the DatabaseBackupTaskInfo map above.
        CreateMap<AutomatizationDatabaseConnectionInfoDto, DatabaseConnectionInfo>();

        // The connection block is built from flat fields on the task info. This includes the
        // password, so the DTO carries it in plain form.
        CreateMap<DatabaseBackupTaskInfo, AutomatizationDatabaseBackupTaskDto>()
            .ForMember(x => x.ConnectionInfo, opt => opt.MapFrom(
                src => new AutomatizationDatabaseConnectionInfoDto()
                {
                    DatabaseType = (int)src.ServerType,
                    ServerAddress = src.ServerAddress,
                    UserName = src.UserName,
                    Password = src.Password,
                    DatabaseFilePath = src.DatabaseFilePath
                }));
        #endregion
    }

    /// <summary>
    /// Converts book type names sent by the interface into BookType values, for both search and
    /// create requests.
    /// </summary>
    private class BookTypeResolver : IValueResolver<AddressBookSearchRequestInfoDto, AddressBookSearchRequestInfo, BookType[]>,
        IValueResolver<AddressBookCreateRequestInfoDto, AddressBookCreateRequestInfo, BookType>
    {
        /// <summary>
        /// Entries keep their order and duplicates are kept; for example, ["public", "PERSONAL",
        /// "public"] gives [Public, Personal, Public]. Enum.Parse also accepts a digit string such
        /// as "1" and returns that numeric value, even when no member has it.
        /// </summary>
        public BookType[] Resolve(AddressBookSearchRequestInfoDto source, AddressBookSearchRequestInfo destination,
            BookType[] destMember, ResolutionContext context)
        {
            // Every entry must name a BookType member, ignoring case, or Enum.Parse throws. A null
            // Type array also throws, while an empty array gives an empty result.
            var bookTypes = source.Type.Select(bookType => (BookType)Enum.Parse(typeof(BookType), bookType, true))
                    .ToArray();

            // ToArray has already run every parse, so any bad name throws inside Resolve, before
            // the array is assigned to the destination.
            return bookTypes;
        }

        /// <summary>
        /// Comparison uses the invariant culture with case ignored. For example, "PUBLIC" gives
        /// Public and "personal" gives Personal, while "team" also gives Personal.
        /// </summary>
        public BookType Resolve(AddressBookCreateRequestInfoDto source, AddressBookCreateRequestInfo destination,
            BookType destMember, ResolutionContext context)
        {
            // Matching ignores case. Any other text falls back to Personal, but a null BookType
            // throws at this Equals call.
            if (source.BookType.Equals(nameof(BookType.Personal), StringComparison.InvariantCultureIgnoreCase))
                return BookType.Personal;
            // This check only separates Public from everything else, since Personal has already
            // returned above. Text such as "Public " with a trailing space is not equal, so it
            // falls through to Personal.
            if (source.BookType.Equals(nameof(BookType.Public), StringComparison.InvariantCultureIgnoreCase))
                return BookType.Public;
            else
                return BookType.Personal;
        }

    }

}
