/*
 * Registers AutoMapper maps that turn database-backup domain info into response DTOs and USN
 * backup DTOs into request data. The three status maps fold several in-progress or neutral states
 * into the single string "NoBackup" and pass the remaining states through by name. The USN maps
 * flatten schedule lists into comma-separated strings. All other members are left to AutoMapper's
 * name-based matching.
 */
using System.Linq;
using AutoMapper;
using Sytetor.Backup.Desktop.APIService.Extensions;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.TwoWay;
using Sytetor.Backup.Desktop.APIService.Models.USNDatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.APIService.TypeMappings;

public partial class ApiServiceTypeMappingProfile : Profile
{
    /// <summary>
    /// All maps are registered when the profile is constructed. The order of the CreateMap calls
    /// has no effect on the result.
    /// </summary>
    public ApiServiceTypeMappingProfile()
    {
        // None, Ready, Continues, Successful and NoBackup all report as "NoBackup". Any other
        // value keeps its own name, so Error becomes "Error".
        CreateMap<DatabaseBackupTaskSummaryInfo, Models.DatabaseBackup.Response.DatabaseBackupTaskSummaryInfoDto>()
            .ForMember(
                destinationMemberName: nameof(Models.DatabaseBackup.Response.DatabaseBackupTaskSummaryInfoDto.Status),
                src => src.MapFrom(taskInfo =>
                    new[]
                    {
                        DatabaseBackupStatus.None, DatabaseBackupStatus.Ready, DatabaseBackupStatus.Continues,
                        DatabaseBackupStatus.Successful, DatabaseBackupStatus.NoBackup
                    }.Contains(taskInfo.TaskStatus)
                        ? DatabaseBackupStatus.NoBackup.ToString()
                        : taskInfo.TaskStatus.ToString()));

        // TaskName is null when the item has no DatabaseBackupTask. Status uses three branches,
        // and Started also counts as "NoBackup" here. Error stays "Error", and any other value
        // becomes "Succeeded", so Successful gives "NoBackup" while Succeeded gives "Succeeded".
        CreateMap<DatabaseBackupItemInfo, Models.DatabaseBackup.Response.DatabaseBackupItemDto>()
            .ForMember(
                destinationMemberName: nameof(Models.DatabaseBackup.Response.DatabaseBackupItemDto.TaskName),
                src => src.MapFrom((databaseBackupItem, _) => databaseBackupItem.DatabaseBackupTask?.TaskName.ToNoneIfEmpty()))
            .ForMember(
                destinationMemberName: nameof(Models.DatabaseBackup.Response.DatabaseBackupItemDto.Status),
                src => src.MapFrom(backupItem =>
                    new[]
                    {
                        DatabaseBackupStatus.Started, DatabaseBackupStatus.None, DatabaseBackupStatus.Ready,
                        DatabaseBackupStatus.Continues, DatabaseBackupStatus.Successful, DatabaseBackupStatus.NoBackup
                    }.Contains(backupItem.LastBackupStatus)
                        ? DatabaseBackupStatus.NoBackup.ToString()
                        : backupItem.LastBackupStatus == DatabaseBackupStatus.Error
                            ? DatabaseBackupStatus.Error.ToString()
                            : DatabaseBackupStatus.Succeeded.ToString()));

        // This follows the task summary rule but reads Status. Started is not in the list, so it
        // passes through as "Started".
        CreateMap<DatabaseBackupItemStatusInfo, Models.DatabaseBackup.Response.DatabaseBackupItemStatusDto>()
            .ForMember(
                destinationMemberName: nameof(Models.DatabaseBackup.Response.DatabaseBackupItemStatusDto.Status),
                src => src.MapFrom(backupItem =>
                    new[]
                    {
                        DatabaseBackupStatus.None, DatabaseBackupStatus.Ready, DatabaseBackupStatus.Continues,
                        DatabaseBackupStatus.Successful, DatabaseBackupStatus.NoBackup
                    }.Contains(backupItem.Status)
                        ? DatabaseBackupStatus.NoBackup.ToString()
                        : backupItem.Status.ToString()));

        // USN
        CreateMap<Models.USNDatabaseBackup.UsnDbBackupTaskDto, UsnDbBackupTaskRequestData>()
            .ForMember(nameof(UsnDbBackupTaskRequestData.Days),
                x => x.MapFrom(src => string.Join(',', src!.ScheduleInfo.Days)))
            .ForMember(nameof(UsnDbBackupTaskRequestData.Months),
                x => x.MapFrom(src => string.Join(',', src!.ScheduleInfo.Months)));

        // Only Days is joined here, so days 1, 3 and 5 become "1,3,5". Months is left to name
        // matching.
        CreateMap<UsnDbBackupTaskDto, Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN.USNDbBackupTaskUpdateRequestData>()
            .ForMember(nameof(USNDbBackupTaskUpdateRequestData.Days),
                x => x.MapFrom(src => string.Join(',', src!.ScheduleInfo.Days)));
    }
}
