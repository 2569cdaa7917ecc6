/*
 * Registers AutoMapper maps that turn cloud API contract objects into desktop domain models:
 * account policy, system settings, user data, organization backup schedule, licenses, database
 * backup tasks and, in both directions, folders. The maps take effect once this profile is added
 * to an AutoMapper configuration. Maps built with MemberList.None skip configuration validation of
 * unmapped members. The settings and database task maps keep the default destination-member
 * validation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.License;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using ApiFolder = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Folder;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.GeoInfo;
using ApiDatabase = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Policy = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Policy;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.SystemSettings;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.User;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Organization;

namespace Sytetor.Backup.Desktop.Interoperability.TypeMappings
{
    public partial class CloudApiTypeMappingProfile : Profile
    {
        public CloudApiTypeMappingProfile()
        {
            // Each feature is found with First on its lowercased key, so a missing key throws
            // instead of yielding a default. The backup period is parsed as whole hours, so "24"
            // gives one day and a non-numeric value throws. For the flag features, any value other
            // than "0", such as "1", maps to true. The schedule rules are deserialized from a JSON
            // array held in the feature value.
            CreateMap<Policy.PolicyInfo, AccountPolicy>(MemberList.None)
                .ForMember(policy => policy.DataBackupPeriod, options => options.MapFrom(source => TimeSpan.FromHours(int.Parse(source.Features.First(feature => feature.Key.ToLowerInvariant().Equals("outlook_backup_period")).Value))))
                .ForMember(policy => policy.CanCreateLocalDatabaseBackup, options => options.MapFrom(source => source.Features.First(feature => feature.Key.ToLowerInvariant().Equals("can_user_set_sql")).Value != "0"))
                .ForMember(policy => policy.IsPoolMethodDisabled, options => options.MapFrom(source => source.Features.First(feature => feature.Key.ToLowerInvariant().Equals("agent_daemon_mode")).Value != "0"))
                .ForMember(policy => policy.ScheduleRules, options => options.MapFrom(source => source.Features.First(feature => feature.Key.ToLowerInvariant().Equals("scheduled_agent_runner")).Value.JsonDeserialize<Policy.WorkScheduleItemInfo[]>()));

            // Each setting is read from the flat key/value list by its key.
            CreateMap<IEnumerable<SystemSettingsItemInfo>, SystemSettings>()
                .ForMember(settings => settings.DataCloudServer, options => options.MapFrom(info => info.GetGenericValue<string>("data_cloud_server")))
                .ForMember(settings => settings.CheckForUpdateUrl, options => options.MapFrom(info => info.GetGenericValue<string>("app_update_check_address")))
                .ForMember(settings => settings.WhatsNewUrl, options => options.MapFrom(info => info.GetGenericValue<string>("app_whats_new_link")))
                .ForMember(settings => settings.ApplicationDownloadUri, options => options.MapFrom(info => info.GetGenericValue<string>("url_agent_download")))
                ;

            // Company name is lifted from the nested organization. Other members map by matching
            // names.
            CreateMap<UserInfo, UserMetaData>(MemberList.None)
                .ForMember(meta => meta.CompanyName, options => options.MapFrom(info => info.Organization.Name));

            CreateMap<UserSettingsInfo, UserSettings>(MemberList.None);


            // The API numbers Sunday as 7, while DayOfWeek uses 0, so only 7 is remapped. Values 1
            // to 6 cast directly to Monday through Saturday. A null source or null day list leaves
            // the destination days null.
            CreateMap<OrganizationalSettingsInfo, MonitoredFilesBackupSettings>(MemberList.None)
                .ForMember(
                    settings => settings.DesignatedWeekDays,
                    options => options.MapFrom(
                        (source, destination) => source == null ? null : source.BackupScheduleWeekDays?.Select(item => item == 7 ? DayOfWeek.Sunday : (DayOfWeek)item)));

            
            // The last check is the latest created or updated tick across all licenses. For
            // example, created at 100 and updated at 250 gives 250. DateTime.MinValue is seeded
            // into the set so an empty license list yields MinValue instead of making Max throw on
            // no elements.
            CreateMap<LicenseInfo, License>(MemberList.None)
                .ForMember(license => license.LastLicenseCheck, options => options.MapFrom(source => new DateTime(new long[] { DateTime.MinValue.Ticks }.Union(source.Licenses.Select(license => Math.Max(license.CreatedAt.Ticks, license.UpdatedAt.Ticks))).Max())));

            // Whitespace-only names are replaced by a placeholder holding the name length padded
            // to four digits, so three spaces become "[BLANK_X_0003]".
            CreateMap<Folder, ApiFolder.FolderInfo>(MemberList.None)
                .ForMember(folder => folder.Name, options => options.MapFrom(source => string.IsNullOrWhiteSpace(source.Name) ? string.Format("[BLANK_X_{0}]", source.Name.Length.ToString().PadLeft(4, '0')) : source.Name));

            // A folder is known when any meta carries the exact, case-sensitive key
            // "known_folder", and its Type is that meta's value. Without such a meta, IsKnown is
            // false and Type is null.
            CreateMap<ApiFolder.FolderInfo, Folder>(MemberList.None)
                .ForMember(folder => folder.IsKnown, options => options.MapFrom(source => source.Metas == null || source.Metas.Count == 0 ? false : source.Metas.Any(op => op.Key == "known_folder")))
                .ForMember(folder => folder.Type, options => options.MapFrom(source => source.Metas == null || source.Metas.Count == 0 || !source.Metas.Any(op => op.Key == "known_folder") ? null : (source.Metas.FirstOrDefault(op => op.Key == "known_folder")).Value))
                ;

            // Only the database names of the backup items are kept as the task list.
            CreateMap<ApiDatabase.DatabaseBackupTaskInfo, DatabaseBackupTaskInfo>()
                .ForMember(task => task.DatabaseTasks, options => options.MapFrom(source => source.DatabaseBackupItems.Select(dbbi => dbbi.DatabaseName)));
        }


    }
}
