/*
 * Turns configuration data from the cloud API into the desktop configuration model by registering
 * two AutoMapper maps in the profile's constructor. One map builds SystemSettings from a flat list
 * of key/value items, finding each member by its key. The other builds AccountPolicy from a
 * PolicyInfo's feature list, mostly turning "0"/non-"0" flags into booleans. The maps share no
 * state and run only when the mapper is asked for these type pairs.
 */
using System.Linq.Expressions;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Policy;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.SystemSettings;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using SystemSettings = Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.SystemSettings;

namespace Sytetor.Backup.Desktop.Interoperability.TypeMappings;

public partial class CloudApiTypeMappingProfile : Profile
{
    /// <summary>
    /// AutoMapper reads the maps when the profile is constructed, so every rule must be set up
    /// here; adding a member to either target means adding another ForMember step to its chain.
    /// </summary>
    public CloudApiTypeMappingProfile()
    {
        // Keys are matched with exact, case-sensitive equality. FirstOrDefault yields the default
        // item when a key is absent. The three TimeSpan members go through int.Parse, which throws
        // on text that is not an integer. For example, heart_beat_period "5" becomes 5 minutes,
        // alert_stand_by_time_after_connection_error "10" becomes 10 minutes, and pause_days "3"
        // becomes 3 days. ModifiedDate takes the newest UpdatedAt across all items: items stamped
        // 09:00 and 11:30 give 11:30.
        CreateMap<IEnumerable<SystemSettingsItemInfo>, SystemSettings>()
            .ForMember(options => options.MacLink, optionsMember => optionsMember.MapFrom(source => source.FirstOrDefault(settingItem => settingItem.Key == "macos_limit").Value))
            .ForMember(options => options.LinuxLink, optionsMember => optionsMember.MapFrom(source => source.FirstOrDefault(settingItem => settingItem.Key == "linux_limit").Value))
            .ForMember(options => options.WindowsLink, optionsMember => optionsMember.MapFrom(source => source.FirstOrDefault(settingItem => settingItem.Key == "windows_limit").Value))
            .ForMember(options => options.RemainingQuotaLimitForNotification, optionsMember => optionsMember.MapFrom(source => source.FirstOrDefault(settingItem => settingItem.Key == "remaining_quota_limit_for_notification").Value))
            .ForMember(options => options.InstallationVersion, optionsMember => optionsMember.MapFrom(source => source.FirstOrDefault(settingItem => settingItem.Key == "installation_version").Value))
            .ForMember(options => options.LogLevel, optionsMember => optionsMember.MapFrom(source => source.FirstOrDefault(settingItem => settingItem.Key == "log_level").Value))
            .ForMember(options => options.AlertStandByTimeAfterServerConnectionError, optionsMember => optionsMember.MapFrom(source => TimeSpan.FromMinutes(int.Parse(source.FirstOrDefault(settingItem => settingItem.Key == "alert_stand_by_time_after_connection_error").Value))))
            .ForMember(options => options.MinStorageLimitValueForAlertNotification, optionsMember => optionsMember.MapFrom(source => source.FirstOrDefault(settingItem => settingItem.Key == "storage_exceed_limit").Value))
            .ForMember(options => options.PersistPeriodOfHeartBeat, optionsMember => optionsMember.MapFrom(source => TimeSpan.FromMinutes(int.Parse(source.FirstOrDefault(settingItem => settingItem.Key == "heart_beat_period").Value))))
            .ForMember(options => options.MaxVersionCount, optionsMember => optionsMember.MapFrom(source => source.FirstOrDefault(settingItem => settingItem.Key == "max_version_count").Value))
            .ForMember(options => options.MaxFileLength, optionsMember => optionsMember.MapFrom(source => source.FirstOrDefault(settingItem => settingItem.Key == "max_file_length").Value))
            .ForMember(options => options.PauseDayInterval, optionsMember => optionsMember.MapFrom(source => TimeSpan.FromDays(int.Parse(source.FirstOrDefault(settingItem => settingItem.Key == "pause_days").Value))))
            .ForMember(options => options.ModifiedDate, optionsMember => optionsMember.MapFrom(source => source.OrderByDescending(settingsItem => settingsItem.UpdatedAt).FirstOrDefault().UpdatedAt));


        // Feature keys are lowercased with ToLowerInvariant before comparison, so "Auto_Archive"
        // still matches "auto_archive". First throws InvalidOperationException when a feature is
        // missing, so every listed key must be present. Only the exact text "0" gives false; "1",
        // "2" or "true" all give true. The bandwidth schedule is stored as JSON text and
        // deserialized into a BandwithScheduleItemInfo array. The file size limit and email backup
        // method are copied through unchanged as strings.
        CreateMap<PolicyInfo, AccountPolicy>()
            .ForMember(options => options.MaximumFileSizeLimit, optionsMember => optionsMember.MapFrom<string>(source => source.Features.First(feature => feature.Key.ToLowerInvariant() == "max_file_length").Value))
            .ForMember(options => options.AuthToAddFolder, optionsMember => optionsMember.MapFrom<bool>(source => source.Features.First(feature => feature.Key.ToLowerInvariant() == "can_user_add_folder").Value != "0"))
            .ForMember(options => options.AuthToArchive, optionsMember => optionsMember.MapFrom<bool>(source => source.Features.First(feature => feature.Key.ToLowerInvariant() == "user_has_right_to_archive").Value != "0"))
            .ForMember(options => options.AuthToArchiveOldFiles, optionsMember => optionsMember.MapFrom<bool>(source => source.Features.First(feature => feature.Key.ToLowerInvariant() == "auto_archive").Value != "0"))
            .ForMember(options => options.AuthToPauseAgent, optionsMember => optionsMember.MapFrom<bool>(source => source.Features.First(feature => feature.Key.ToLowerInvariant() == "can_user_pause_agent_permanent").Value != "0"))
            .ForMember(options => options.AuthToSetConnectionBandwidth, optionsMember => optionsMember.MapFrom<bool>(source => source.Features.First(feature => feature.Key.ToLowerInvariant() == "can_user_set_bandwidth").Value != "0"))
            .ForMember(options => options.BandwithScheduleItems, optionsMember => optionsMember.MapFrom<BandwithScheduleItemInfo[]>(source => source.Features.First(feature => feature.Key.ToLowerInvariant() == "scheduled_bandwidth_settings").Value.JsonDeserialize<BandwithScheduleItemInfo[]>()))
            .ForMember(options => options.AuthToSetOutlookBackupScheduleTime, optionsMember => optionsMember.MapFrom<bool>(source => source.Features.First(feature => feature.Key.ToLowerInvariant() == "can_user_set_outlook").Value != "0"))
            .ForMember(options => options.EmailBackupMethod, optionsMember => optionsMember.MapFrom<string>(source => source.Features.First(feature => feature.Key.ToLowerInvariant() == "outlook_backup_method").Value));
    }
}
