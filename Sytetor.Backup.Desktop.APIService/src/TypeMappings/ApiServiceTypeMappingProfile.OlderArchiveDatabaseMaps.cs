/*
 * Registers AutoMapper conversions between the service's internal info and domain types and its
 * API DTOs, in both directions, for archive, database-backup, automatization, security and USN
 * backup data. All maps are declared in the constructor; they do nothing until a mapper built from
 * this profile is asked to map. Most pairs copy same-named members by convention. The custom
 * members collapse backup statuses into a few coarse strings, join schedule lists into
 * comma-separated strings, and wrap or unwrap lists of servers, paths and excluded names.
 */
using AutoMapper;
using AutoMapper.Extensions.ExpressionMapping;
using Sytetor.Backup.Desktop.APIService.Models.Archive;
using Sytetor.Backup.Desktop.APIService.Models.Automatization;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.AllTasksExplorerd;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Request;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Response;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.TwoWay;
using Sytetor.Backup.Desktop.APIService.Models.FileSystem;
using Sytetor.Backup.Desktop.APIService.Models.Parameters;
using Sytetor.Backup.Desktop.APIService.Models.Security;
using Sytetor.Backup.Desktop.APIService.Models.USNDatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Constants;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Automatization;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.DatabaseBackupAllTasksExplorer;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;
using Sytetor.Backup.Desktop.Interoperability.Domains.Parameters.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.APIService.TypeMappings
{
    public partial class ApiServiceTypeMappingProfile : Profile
    {
        /// <summary>
        /// Each CreateMap call only records configuration, so the order of the calls here does not
        /// control the order in which members are mapped.
        /// </summary>
        public ApiServiceTypeMappingProfile()
        {
            #region Archive Type Mappings

            // Any of the six active statuses in the list becomes the string "IN_PROGRESS", and
            // every other status keeps its own name. For example, PAUSED gives "IN_PROGRESS" and
            // SUCCESS gives "SUCCESS". The list is rebuilt for each mapped item.
            CreateMap<ArchiveBackupItemInfo, ArchiveBackupItemDto>()
               .ForMember(destination => destination.LastBackupStatus,
               options => options.MapFrom((source, destination) => new List<DatabaseBackupStatus>()
               {
                   DatabaseBackupStatus.IN_PROGRESS,
                   DatabaseBackupStatus.PAUSED,
                   DatabaseBackupStatus.RUNNING,
                   DatabaseBackupStatus.STOPPING,
                   DatabaseBackupStatus.STOPPED,
                   DatabaseBackupStatus.COMPILATION_REQUEST
               }.Contains(source.LastBackupStatus) ? DatabaseBackupStatus.IN_PROGRESS.ToString() : source.LastBackupStatus.ToString()
               ));

            // Copied by matching member names only.
            CreateMap<ArchiveBackupTaskCompleteDto, ArchiveBackupTaskCompleteInfo>();

            #endregion

            #region DatabaseBackup Type Mappings

            // TaskName is null when the item has no DatabaseBackupTask; otherwise the task name
            // goes through ToNoneIfEmpty. Status has three outcomes: the six active statuses
            // become "IN_PROGRESS", SUCCESS stays "SUCCESS", and any other status becomes
            // "FAILED". For example, COMPILATION_REQUEST gives "IN_PROGRESS".
            CreateMap<DatabaseBackupItemInfo, DatabaseBackupItemDto>()
            .ForMember(destination => destination.TaskName, options => options.MapFrom((source, destination) =>
            source.DatabaseBackupTask?.TaskName.ToNoneIfEmpty()))
            .ForMember(destination => destination.LastBackupStatus,
            options => options.MapFrom(source => new DatabaseBackupStatus[]
            {
                        DatabaseBackupStatus.IN_PROGRESS,
                        DatabaseBackupStatus.PAUSED,
                        DatabaseBackupStatus.RUNNING,
                        DatabaseBackupStatus.STOPPING,
                        DatabaseBackupStatus.STOPPED,
                        DatabaseBackupStatus.COMPILATION_REQUEST
            }.Contains(source.LastBackupStatus) ? DatabaseBackupStatus.IN_PROGRESS.ToString()
                : source.LastBackupStatus == DatabaseBackupStatus.SUCCESS ? DatabaseBackupStatus.SUCCESS.ToString() : DatabaseBackupStatus.FAILED.ToString()));

            // Uses the same TaskName and three-way status rules as the DatabaseBackupItemDto map
            // above, but targets the USN item DTO.
            CreateMap<DatabaseBackupItemInfo, UsnDbBackupItemDto>()
                .ForMember(destination => destination.TaskName, options => options.MapFrom((source, destination) =>
                source.DatabaseBackupTask?.TaskName.ToNoneIfEmpty()))
                 .ForMember(destination => destination.LastBackupStatus,
                options => options.MapFrom(source => new DatabaseBackupStatus[]
                {
                               DatabaseBackupStatus.IN_PROGRESS,
                               DatabaseBackupStatus.PAUSED,
                               DatabaseBackupStatus.RUNNING,
                               DatabaseBackupStatus.STOPPING,
                               DatabaseBackupStatus.STOPPED,
                               DatabaseBackupStatus.COMPILATION_REQUEST
                }.Contains(source.LastBackupStatus) ? DatabaseBackupStatus.IN_PROGRESS.ToString()
                    : source.LastBackupStatus == DatabaseBackupStatus.SUCCESS ? DatabaseBackupStatus.SUCCESS.ToString() : DatabaseBackupStatus.FAILED.ToString()));

            // PAUSED is not in this list, so a paused item keeps the string "PAUSED" here, while
            // the item maps above report it as "IN_PROGRESS". The other listed statuses become
            // "IN_PROGRESS", and the rest keep their own names.
            CreateMap<DatabaseBackupItemStatusInfo, DatabaseBackupItemStatusDto>()
            .ForMember(destination => destination.Status, options => options.MapFrom(source => new DatabaseBackupStatus[]
            {
                        DatabaseBackupStatus.IN_PROGRESS,
                        DatabaseBackupStatus.RUNNING,
                        DatabaseBackupStatus.STOPPING,
                        DatabaseBackupStatus.STOPPED,
                        DatabaseBackupStatus.COMPILATION_REQUEST
            }.Contains(source.Status) ? DatabaseBackupStatus.IN_PROGRESS.ToString() : source.Status.ToString()));

            // Copies the members the base DTO shares with the extended one, by name.
            CreateMap<ExtendedDatabaseBackupItemDto, DatabaseBackupItemDto>();

            // Copies the members TaskItemDto shares with the extended item, by name.
            CreateMap<ExtendedTaskItemDto, TaskItemDto>();

            CreateMap<BackupTask, DatabaseBackupTaskCreateRequestData>();

            // Each server entry becomes a database DTO through its ToDto extension.
            CreateMap<DatabaseBackupTaskCreateRequestData, AutomatizationDatabaseBackupTaskDto>()
                .ForMember(dest => dest.DatabasesToBackup, source => source.MapFrom(source => source.Servers.Select(database => database.ToDto())));


            // PathsToBackup keeps only each path's DriveLetter, turning path objects into plain
            // values. ExcludedNames is handed over as it stands.
            CreateMap<DatabaseBackupTaskCreateRequestData, AutomatizationDatabaseBackupTaskDto>()
                .ForMember(dest => dest.DatabasesToBackup, source => source.MapFrom(source => source.Servers.Select(database => database.ToDto())))
                .ForMember(dest => dest.PathsToBackup, source => source.MapFrom(source => source.PathsToBackup.Select(path => path.DriveLetter)))
                .ForMember(dest => dest.ExcludedNames, source => source.MapFrom(source => source.ExcludedNames));

            // In the reverse direction, DatabasesToBackup entries are turned back into Servers
            // through ToDto.
            CreateMap<AutomatizationDatabaseBackupTaskDto, DatabaseBackupTaskCreateRequestData>()
                .ForMember(dest => dest.Servers, source => source.MapFrom(source => source.DatabasesToBackup.Select(database => database.ToDto())));

            // Plain path and name values are wrapped again: each path becomes a PathToBackupDto
            // with only DriveLetter set, and each excluded name becomes an ExcludedNameDto with
            // only ServerName set.
            CreateMap<AutomatizationDatabaseBackupTaskDto, DatabaseBackupTaskCreateRequestData>()
                .ForMember(dest => dest.Servers, source => source.MapFrom(source => source.DatabasesToBackup.Select(database => database.ToDto())))
                .ForMember(dest => dest.PathsToBackup, source => source.MapFrom(source => source.PathsToBackup.Select(path => new PathToBackupDto { DriveLetter = path })))
                .ForMember(dest => dest.ExcludedNames, source => source.MapFrom(source => source.ExcludedNames.Select(excludedname => new ExcludedNameDto { ServerName = excludedname })));


            CreateMap<WeekDay, WeekDayDto>();

            // Only the DatabaseName of each entry is kept for DatabasesToBackup.
            CreateMap<AutomatizationDatabaseBackupTaskDto, DatabaseBackupTaskCreateRequestData>()
                .ForMember(dest => dest.DatabasesToBackup, source => source.MapFrom(source => source.DatabasesToBackup.Select(database => database.DatabaseName)));

            // Days are cast to their integer enum values before joining, so two days with values 1
            // and 3 give "1,3". Minutes and Months are joined as they are, so minutes 0 and 30
            // give "0,30". An empty list gives an empty string.
            CreateMap<TaskScheduleInfoDto, ScheduleData>()
                .ForMember(destination => destination.Days,
                   options => options.MapFrom(source => string.Join(',', source.Days.Select(m => (int)m))))
                .ForMember(destination => destination.Minutes,
                   options => options.MapFrom(source => string.Join(',', source.Minutes)))
                .ForMember(destination => destination.Months,
                   options => options.MapFrom(source => string.Join(',', source.Months)));

            // Enum.Parse is case-sensitive here, and a status string that matches no
            // DatabaseBackupStatus name throws an ArgumentException. Restorable is true when at
            // least one of the full backup path, incremental backup path or restore point passes
            // IsNotEmpty.
            CreateMap<DatabaseBackupItemDto, DatabaseBackupItemInfo>()
                 .ForMember(destination => destination.LastBackupStatus,
                  options => options.MapFrom(source => (DatabaseBackupStatus)Enum.Parse(typeof(DatabaseBackupStatus), source.LastBackupStatus)))
                  .ForMember(destination => destination.Restorable,
                    options => options.MapFrom(
                        source => source.LastFullBackupPath.IsNotEmpty()
                        || source.LastIncrementalBackupPath.IsNotEmpty()
                        || source.LastBackupRestorePoint.IsNotEmpty()));

            // Copied by matching member names into the nullable result type.
            CreateMap<TaskStatusDataDto, CheckTaskResultInfo?>();

            #endregion

            #region Automatization

            // Only the DatabaseName of each entry is kept for DatabasesToBackup.
            CreateMap<AutomatizationDatabaseBackupTaskDto, DatabaseBackupTaskCreateRequestData>()
                .ForMember(dest => dest.DatabasesToBackup, source => source.MapFrom(source => source.DatabasesToBackup.Select(database => database.DatabaseName)));

            // Database names are kept as plain values. Paths are wrapped as PathToBackupDto with
            // DriveLetter set, and excluded names as ExcludedNameDto with ServerName set.
            CreateMap<AutomatizationDatabaseBackupTaskDto, DatabaseBackupTaskCreateRequestData>()
                .ForMember(dest => dest.DatabasesToBackup, source => source.MapFrom(source => source.DatabasesToBackup.Select(database => database.DatabaseName)))
                .ForMember(dest => dest.PathsToBackup, source => source.MapFrom(source => source.PathsToBackup.Select(path => new PathToBackupDto { DriveLetter = path })))
                .ForMember(dest => dest.ExcludedNames, source => source.MapFrom(source => source.ExcludedNames.Select(excludedname => new ExcludedNameDto { ServerName = excludedname })));

            // For the update request, each database entry is converted by ToDto instead of being
            // reduced to its name. Paths and excluded names are wrapped the same way as for
            // creation.
            CreateMap<AutomatizationDatabaseBackupTaskDto, DatabaseBackupTaskUpdateRequestData>()
                .ForMember(dest => dest.DatabasesToBackup, source => source.MapFrom(source => source.DatabasesToBackup.Select(database => database.ToDto())))
                .ForMember(dest => dest.PathsToBackup, source => source.MapFrom(source => source.PathsToBackup.Select(path => new PathToBackupDto { DriveLetter = path })))
                .ForMember(dest => dest.ExcludedNames, source => source.MapFrom(source => source.ExcludedNames.Select(excludedname => new ExcludedNameDto { ServerName = excludedname })));

            // Flattens the nested task and database into flat members. The task id and
            // BackupNewDatabases come from DatabaseBackupTask, which fills BackupNewDbs, and the
            // database name and display name come from Database.
            CreateMap<DatabaseBackupItemInfo, AutomatizationDatabaseBackupItemDto>()
                .ForMember(dest => dest.DatabaseBackupTaskId, source => source.MapFrom(source => source.DatabaseBackupTask.DatabaseBackupTaskId))
                .ForMember(dest => dest.DatabaseName, source => source.MapFrom(source => source.Database.DatabaseName))
                .ForMember(dest => dest.DatabaseName, source => source.MapFrom(source => source.Database.DatabaseName))
                .ForMember(dest => dest.DatabaseDisplayName, source => source.MapFrom(source => source.Database.DisplayName))
                .ForMember(dest => dest.BackupNewDbs, source => source.MapFrom(source => source.DatabaseBackupTask.BackupNewDatabases));


            // Builds the same update request as the map above: databases through ToDto, and paths
            // and excluded names wrapped into their DTOs.
            CreateMap<AutomatizationDatabaseBackupTaskDto, DatabaseBackupTaskUpdateRequestData>()
                .ForMember(dest => dest.DatabasesToBackup, source => source.MapFrom(source => source.DatabasesToBackup.Select(database => database.ToDto())))
                .ForMember(dest => dest.PathsToBackup, source => source.MapFrom(source => source.PathsToBackup.Select(path => new PathToBackupDto { DriveLetter = path })))
                .ForMember(dest => dest.ExcludedNames, source => source.MapFrom(source => source.ExcludedNames.Select(excludedname => new ExcludedNameDto { ServerName = excludedname })));

            // The status string is parsed ignoring case and then written back as the enum name, so
            // "in_progress" becomes "IN_PROGRESS". A string that matches no DatabaseBackupStatus
            // name throws an ArgumentException.
            CreateMap<AutomatizationDatabaseBackupItemDto, AutomatizationDatabaseBackupItemSummaryDto>()
                .ForMember(destination => destination.DatabaseBackupStatus,
                    options => options.MapFrom<string>(source => Enum.Parse(typeof(DatabaseBackupStatus), source.DatabaseBackupStatus, true).ToString()))
                .ForMember(destination => destination.DatabaseDisplayName,
                    options => options.MapFrom(source => source.DatabaseDisplayName))
                .ForMember(destination => destination.DatabaseName,
                    options => options.MapFrom(source => source.DatabaseName)
                );

            // Copied by matching member names only.
            CreateMap<AutomatizationFileSystemBackupItemDto, AutomatizationFileSystemBackupItemSummaryDto>();

            // The whole source task is mapped into the DatabaseBackupTask member.
            // DatabasesToBackup is copied into a new list for ChangeableDatabases.
            CreateMap<AutomatizationDatabaseBackupTaskDto, ChangeableTaskDto>()
                .ForMember(dest => dest.DatabaseBackupTask, source => source.MapFrom(source => source))
                .ForMember(dest => dest.ChangeableDatabases,
                options => options.MapFrom(source => source.DatabasesToBackup.ToList()));
            #endregion

            #region Security

            // Copies the login info by matching member names.
            CreateMap<LoginInfoDto, LoginInfo>();

            // Copies the token by matching member names.
            CreateMap<TokenDto, Token>();

            // Copies the user role by matching member names.
            CreateMap<UserRoleDto, UserRoleInfo>();

            // Copies the user by matching member names.
            CreateMap<UserDto, UserInfo>();

            #endregion

            #region USN Database Backup

            // Servers is filled from USNDbBackupServerList, with AutoMapper converting each
            // element. ForPath writes into the nested ScheduleInfo members and creates that object
            // when the destination lacks one. Days are joined using each element's own string
            // form, without the integer cast used in the TaskScheduleInfoDto map.
            CreateMap<UsnDbBackupTaskDto, DatabaseBackupTaskCreateRequestData>()
            .ForMember(destination => destination.Servers, options => options.MapFrom(source => source.USNDbBackupServerList))
            .ForPath(destination => destination.ScheduleInfo.Days,
            options => options.MapFrom(source => string.Join(',', source.ScheduleInfo.Days)))
            .ForPath(destination => destination.ScheduleInfo.Minutes,
            options => options.MapFrom(source => string.Join(',', source.ScheduleInfo.Minutes)))
            .ForPath(destination => destination.ScheduleInfo.Months,
            options => options.MapFrom(source => string.Join(',', source.ScheduleInfo.Months)));

            // Copies each server entry by matching member names.
            CreateMap<USNDbBackupServerDto, TaskDatabaseBackupItemInfo>();

            // Copies the task by matching member names.
            CreateMap<UsnDbBackupTaskDto, UsnDbBackupItemDto>();

            // BackupNewDbs is taken from the first server in USNDbBackupServerList. An empty list
            // gives the type's default value. Days, Minutes and Months are comma-joined into the
            // nested ScheduleInfo, the same way as for the create request.
            CreateMap<UsnDbBackupTaskDto, DatabaseBackupTaskUpdateRequestData>()
          .ForMember(destination => destination.BackupNewDbs,
          options => options.MapFrom(source => source.USNDbBackupServerList.Select(database => database.BackupNewDbs).FirstOrDefault()))
          .ForPath(destination => destination.ScheduleInfo.Days,
          options => options.MapFrom(source => string.Join(',', source.ScheduleInfo.Days)))
          .ForPath(destination => destination.ScheduleInfo.Minutes,
          options => options.MapFrom(source => string.Join(',', source.ScheduleInfo.Minutes)))
          .ForPath(destination => destination.ScheduleInfo.Months,
          options => options.MapFrom(source => string.Join(',', source.ScheduleInfo.Months)));

                    #endregion

        }
    }
}
