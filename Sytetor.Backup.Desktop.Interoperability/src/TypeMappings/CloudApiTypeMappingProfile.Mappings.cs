/*
 * Configures AutoMapper maps between the local data-access records, the cloud API contract types
 * and the client's own domain and configuration models. Policies, folder lists, licenses,
 * organisation settings, system settings, backup item pages and file versions are read from the
 * cloud into local models. Installations, folders, database backup items, tasks, schedules and
 * history are turned into request types to send to the cloud. Several maps look up values in
 * key/value lists by key and parse them into booleans, TimeSpans or arrays, so a missing key or a
 * non-numeric value makes mapping throw rather than leave a default. A small helper turns dynamic
 * name objects into file extensions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.License;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Policy;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using DataAccessModel = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using HostModel = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;

namespace Sytetor.Backup.Desktop.Interoperability.TypeMappings;

public partial class CloudApiTypeMappingProfile : Profile
{
    /// <summary>
    /// Registers every map of this profile with CreateMap. AutoMapper applies member rules lazily,
    /// so the lambdas here run only when an instance is mapped, and any parsing error appears at
    /// that time.
    /// </summary>
    private void ConfigureMappings()
    {
        // Features are matched by lower-cased key, and First throws if a key is absent.
        // outlook_backup_period is parsed as whole hours, so "24" becomes one day. The two flags
        // are false only for exactly "0", so "1" or "" gives true. The scheduled_agent_runner
        // value is a JSON text deserialised into a WorkScheduleItemInfo array.
        CreateMap<PolicyInfo, AccountPolicy>()
            .ForMember(destination => destination.CloudId, options => options.MapFrom(source => source.Id))
            .ForMember(destination => destination.EmailBackupFrequency, options => options.MapFrom(source => TimeSpan.FromHours(int.Parse(source.Features.First(feature => feature.Key.ToLowerInvariant() == "outlook_backup_period").Value))))
            .ForMember(destination => destination.AllowDatabaseBackup, options => options.MapFrom(source => source.Features.First(feature => feature.Key.ToLowerInvariant() == "can_user_set_sql").Value != "0"))
            .ForMember(destination => destination.AgentDaemonMode, options => options.MapFrom(source => source.Features.First(feature => feature.Key.ToLowerInvariant() == "agent_daemon_mode").Value != "0"))
            .ForMember(destination => destination.WorkSchedule, options => options.MapFrom(source => source.Features.First(feature => feature.Key.ToLowerInvariant() == "scheduled_agent_runner").Value.JsonDeserialize<WorkScheduleItemInfo[]>()));
        
        // An installation is reported with its type and its platform as the operating system.
        CreateMap<DataAccessModel.Installation, HostModel.Installation.InstallationReport>()
            .ForMember(destination => destination.OperatingSystem, options => options.MapFrom(source => source.Platform.ToString()));

        // The "known_folder" key matches case-sensitively. With no such meta, KnownFolderPath is null.
        CreateMap<HostModel.Folder.FolderInfo, DataAccessModel.Folder>()
            .ForMember(destination => destination.IsKnownFolder, memberOptions => memberOptions.MapFrom(source => source.Metas != null && source.Metas.Count > 0 && source.Metas.Any(op => op.Key == "known_folder")))
            .ForMember(destination => destination.KnownFolderPath, memberOptions => memberOptions.MapFrom(source => source.Metas == null || source.Metas.Count == 0 || !source.Metas.Any(op => op.Key == "known_folder")
                ? null
                : source.Metas.FirstOrDefault(op => op.Key == "known_folder")!.Value));
        
        // A blank name is replaced so the cloud never receives an empty folder name. The marker
        // holds the name's length padded to four digits: "" gives "[BLANK_X_0000]", and three
        // spaces give "[BLANK_X_0003]".
        CreateMap<DataAccessModel.Folder, HostModel.Folder.FolderInfo>()
            .ForMember(destination => destination.Name, options => options.MapFrom(source => string.IsNullOrWhiteSpace(source.Name) ? string.Format("[BLANK_X_{0}]", source.Name.Length.ToString().PadLeft(4, '0')) : source.Name));
        
        // DatabaseBackupTaskId is null when the item has no task; otherwise it is the task's
        // CloudId. IsPostDetectionEncryption is sent only when IsPostDetectionEncryptionPush
        // approves the item and IsEncrypted has a value; otherwise it is null. It is true only for
        // a newly encrypted database: IsEncrypted true with WasEncrypted null or false gives true,
        // and WasEncrypted true gives false.
        CreateMap<DataAccessModel.DatabaseBackupItem, HostModel.DatabaseBackup.DatabaseBackupItemRequestInfo>()
            .ForMember(destination => destination.Id, options => options.MapFrom(source => source.CloudId))
            .ForMember(destination => destination.DatabaseBackupTaskId, options => options.MapFrom(source => source.DatabaseBackupTask == null ? (long?)null : source.DatabaseBackupTask.CloudId))
            .ForMember(destination => destination.DatabaseName, options => options.MapFrom(source => source.DbName))
            .ForMember(destination => destination.IsPostDetectionEncryption, options => options.MapFrom(source => IsPostDetectionEncryptionPush(source) && source.IsEncrypted != null ? (bool?)(source.IsEncrypted == true && (source.WasEncrypted == null || source.WasEncrypted == false)) : null));
        
        // The update request uses the same post-detection encryption rule as the create request
        // above, but it carries no task id.
        CreateMap<DataAccessModel.DatabaseBackupItem, HostModel.DatabaseBackup.DatabaseBackupItemUpdateReqInfo>()
            .ForMember(destination => destination.Id, options => options.MapFrom(source => source.CloudId))
            .ForMember(destination => destination.DatabaseName, options => options.MapFrom(source => source.DbName))
            .ForMember(destination => destination.IsPostDetectionEncryption, options => options.MapFrom(source => IsPostDetectionEncryptionPush(source) && source.IsEncrypted != null ? (bool?)(source.IsEncrypted == true && (source.WasEncrypted == null || source.WasEncrypted == false)) : null));
        
        // Weekdays arrive as numbers in which 7 means Sunday. Other values are cast straight to
        // DayOfWeek, so 1 to 6 give Monday to Saturday and 0 is also Sunday. A null settings
        // object or a null day list leaves BackupScheduleDays null.
        CreateMap<HostModel.Organization.OrganizationalSettingsInfo, MonitoredFilesBackupSettings>()
            .ForMember(destination => destination.BackupScheduleDays, options => options.MapFrom(
                (source, destination) => source == null || source.BackupScheduleWeekDays == null
                    ? null
                    : source.BackupScheduleWeekDays.Select(item => item == 7 ? DayOfWeek.Sunday : (DayOfWeek)item)));
        
        // UpdateDate is the latest CreatedAt or UpdatedAt across all licenses, compared by ticks.
        // Seeding with DateTime.MinValue stops Max from throwing on an empty list, which then
        // yields MinValue. For example, created ticks 10 and updated ticks 20 give 20. The result
        // is built from bare ticks, so its Kind is Unspecified.
        CreateMap<HostModel.License.LicenseInfo, License>()
            .ForMember(destination => destination.UpdateDate, options => options.MapFrom(
                source => new DateTime(
                    new[] { DateTime.MinValue.Ticks }
                        .Union(source.Licenses.Select(license => Math.Max(license.CreatedAt.Ticks, license.UpdatedAt.Ticks)))
                        .Max())));
        
        // ToUniversalTime treats a Local or Unspecified start time as local time and converts it.
        // The zero offset then matches the UTC value, which DateTimeOffset requires for a UTC
        // DateTime.
        CreateMap<DataAccessModel.DbBackupHistory, HostModel.DatabaseBackup.DatabaseBackupItemHistoryRequestInfo>()
            .ForMember(destination => destination.StartTime, options => options.MapFrom(source => new DateTimeOffset(source.StartTime.ToUniversalTime(), TimeSpan.Zero)));

        // The task records the database backup client sends: the cloud's ids are the local records' CloudIds.
        CreateMap<DataAccessModel.TaskBase, HostModel.ScheduledTask.TaskBaseRequestInfo>(MemberList.None)
            .ForMember(destination => destination.Id, options => options.MapFrom(source => source.CloudId))
            .ForMember(destination => destination.Schedule, options => options.MapFrom(source => source.TaskSchedule));
        // The schedule's Id is the local record's CloudId. MemberList.None turns off AutoMapper's
        // check that every member is mapped, here and in the maps below that pass it.
        CreateMap<DataAccessModel.TaskSchedule, HostModel.ScheduledTask.TaskScheduleInfo>(MemberList.None)
            .ForMember(destination => destination.Id, options => options.MapFrom(source => source.CloudId));
        // Parameters are copied only by matching member names, with no renamed members.
        CreateMap<DataAccessModel.TaskParameter, HostModel.ScheduledTask.TaskParameterInfo>(MemberList.None);
        // TaskBaseId is null when the backup task has no base task; otherwise it is that task's
        // CloudId. The status is sent from StatusTypeId.
        CreateMap<DataAccessModel.DatabaseBackupTask, HostModel.DatabaseBackup.DatabaseBackupTaskRequestInfo>(MemberList.None)
            .ForMember(destination => destination.Id, options => options.MapFrom(source => source.CloudId))
            .ForMember(destination => destination.TaskBaseId, options => options.MapFrom(source => source.Task == null ? (long?)null : source.Task.CloudId))
            .ForMember(destination => destination.StatusId, options => options.MapFrom(source => source.StatusTypeId));
        // File fields are copied into the create request by matching member names.
        CreateMap<DataAccessModel.File, Domains.DatabaseBackup.Models.DatabaseBackupFileCreateRequestInfo>(MemberList.None);
        // The version create request passes to the API contract by matching member names only.
        CreateMap<Domains.DatabaseBackup.Models.DatabaseBackupFileVersionCreateRequest, HostModel.DatabaseBackup.DatabaseBackupFileVersionCreateRequestInfo>(MemberList.None);
        // A page of the cloud's database backup items, as the task manager lists them.
        CreateMap<HostModel.ApiResponse<IEnumerable<HostModel.DatabaseBackup.DatabaseBackupItemInfo>, HostModel.Common.PaginationMeta>, Domains.Common.Pagination.PaginationResponse<HostModel.DatabaseBackup.DatabaseBackupItemInfo>>(MemberList.None)
            .ForMember(destination => destination.Objects, options => options.MapFrom(source => source.Data))
            .ForMember(destination => destination.PaginationInfo, options => options.MapFrom(source => source.Meta));
        // The page metadata is copied by matching member names into the pagination information
        // that PaginationInfo receives above.
        CreateMap<HostModel.Common.PaginationMeta, Domains.Common.Pagination.PaginationInformation>(MemberList.None);
        // Only the task's cloud id is carried into DatabaseBackupTaskId. The DatabaseBackupTask
        // navigation member is left unset, because the cloud item has no object to fill it.
        CreateMap<HostModel.DatabaseBackup.DatabaseBackupItemInfo, Domains.DatabaseBackup.Models.DatabaseBackupItemInfo>(MemberList.None)
            .ForMember(destination => destination.DatabaseBackupTaskId, options => options.MapFrom(source => source.DatabaseBackupTaskCloudId))
            .ForMember(destination => destination.DatabaseBackupTask, options => options.Ignore());
        // A cloud version of a database backup file, as the service lists it.
        CreateMap<HostModel.File.FileVersionInfo, Domains.FileSystem.Model.FileVersion>(MemberList.None)
            .ForMember(destination => destination.FileCloudId, options => options.MapFrom(source => source.FileId));

        // Each setting is read from the item with its key, and the members carry the key names. A
        // missing key makes FirstOrDefault return null, so reading Value throws rather than leaving
        // the member unset; the periods are whole minutes, or days for pause_days.
        CreateMap<IEnumerable<HostModel.SystemSettings.SystemSettingsItemInfo>, SystemSettings>()
            .ForMember(options => options.macos_limit, optionsMember => optionsMember.MapFrom(source => source.FirstOrDefault(settingItem => settingItem.Key == "macos_limit").Value))
            .ForMember(options => options.linux_limit, optionsMember => optionsMember.MapFrom(source => source.FirstOrDefault(settingItem => settingItem.Key == "linux_limit").Value))
            .ForMember(options => options.windows_limit, optionsMember => optionsMember.MapFrom(source => source.FirstOrDefault(settingItem => settingItem.Key == "windows_limit").Value))
            .ForMember(options => options.remaining_quota_limit_for_notification, optionsMember => optionsMember.MapFrom(source => source.FirstOrDefault(settingItem => settingItem.Key == "remaining_quota_limit_for_notification").Value))
            .ForMember(options => options.installation_version, optionsMember => optionsMember.MapFrom(source => source.FirstOrDefault(settingItem => settingItem.Key == "installation_version").Value))
            .ForMember(options => options.log_level, optionsMember => optionsMember.MapFrom(source => source.FirstOrDefault(settingItem => settingItem.Key == "log_level").Value))
            .ForMember(options => options.alert_stand_by_time_after_connection_error, optionsMember => optionsMember.MapFrom(source => TimeSpan.FromMinutes(int.Parse(source.FirstOrDefault(settingItem => settingItem.Key == "alert_stand_by_time_after_connection_error").Value))))
            .ForMember(options => options.storage_exceed_limit, optionsMember => optionsMember.MapFrom(source => source.FirstOrDefault(settingItem => settingItem.Key == "storage_exceed_limit").Value))
            .ForMember(options => options.heart_beat_period, optionsMember => optionsMember.MapFrom(source => TimeSpan.FromMinutes(int.Parse(source.FirstOrDefault(settingItem => settingItem.Key == "heart_beat_period").Value))))
            .ForMember(options => options.max_version_count, optionsMember => optionsMember.MapFrom(source => source.FirstOrDefault(settingItem => settingItem.Key == "max_version_count").Value))
            .ForMember(options => options.max_file_length, optionsMember => optionsMember.MapFrom(source => source.FirstOrDefault(settingItem => settingItem.Key == "max_file_length").Value))
            .ForMember(options => options.pause_days, optionsMember => optionsMember.MapFrom(source => TimeSpan.FromDays(int.Parse(source.FirstOrDefault(settingItem => settingItem.Key == "pause_days").Value))))
            .ForMember(options => options.UpdateDate, optionsMember => optionsMember.MapFrom(source => source.OrderByDescending(settingsItem => settingsItem.UpdatedAt).FirstOrDefault().UpdatedAt));
    }

    /// <summary>
    /// Turns dynamic objects with a name.Value text into extensions with one leading dot. Items
    /// whose name is missing, not a string or only whitespace are dropped. Spaces and dots are
    /// trimmed from both ends, so " .pdf " becomes ".pdf" and "tar.gz" stays ".tar.gz".
    /// </summary>
    private static IEnumerable<string> ToFileExtensions(object[] innerArray)
    {
        // The Where filter runs before Select, so the dynamic Trim in Select is reached only for
        // names already proven to be non-blank strings.
        return innerArray
            .Where(item => !string.IsNullOrWhiteSpace(((dynamic)item)?.name?.Value as string))
            .Select(item => string.Format(".{0}", (object)((dynamic)item).name.Value.Trim(' ', '.')));
    }
}
