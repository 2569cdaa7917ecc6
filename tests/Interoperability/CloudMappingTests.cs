/*
 * Checks the AutoMapper profiles that turn cloud API contracts into configuration models. One
 * static mapper is built once from three profiles and is shared by every test. Settings items
 * given as key and string value are mapped into SystemSettings, and policy features are mapped
 * into AccountPolicy, with numbers, flags and periods parsed from the strings.
 */
using AutoMapper;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Policy;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.SystemSettings;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.TypeMappings;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.Interoperability;

public class CloudMappingTests
{
    private static readonly IMapper Mapper = new MapperConfiguration(config =>
    {
        config.AddProfile<InteroperabilityTypeMappingProfile>();
        // The cloud API profile receives a delegate that returns null; the maps tested here still
        // succeed with it.
        config.AddProfile(new CloudApiTypeMappingProfile(() => null));
        config.AddProfile<CloneableTypeMappingProfile>();
    }).CreateMapper();

    [Fact]
    public void SystemSettingItems_AreReadByKey_WithPeriodsInMinutesAndDays()
    {
        var values = new Dictionary<string, string>
        {
            ["macos_limit"] = "1", ["linux_limit"] = "2", ["windows_limit"] = "3",
            ["remaining_quota_limit_for_notification"] = "100", ["installation_version"] = "1.2.3",
            ["log_level"] = "Warning", ["alert_stand_by_time_after_connection_error"] = "5",
            ["storage_exceed_limit"] = "1000", ["heart_beat_period"] = "10", ["max_version_count"] = "7",
            ["max_file_length"] = "999", ["pause_days"] = "2"
        };
        // Items are built as a list from the dictionary, so their order has no role; the mapping
        // picks each value by its key.
        var items = values.Select(pair => new SystemSettingsItemInfo { Key = pair.Key, Value = pair.Value }).ToList();

        var settings = Mapper.Map<SystemSettings>(items);

        Assert.Equal(3, settings.windows_limit);
        Assert.Equal(Microsoft.Extensions.Logging.LogLevel.Warning, settings.log_level);
        // heart_beat_period "10" becomes 10 minutes and pause_days "2" becomes 2 days, while
        // max_file_length "999" stays a plain number and log_level "Warning" is parsed into
        // LogLevel.
        Assert.Equal(TimeSpan.FromMinutes(10), settings.heart_beat_period);
        Assert.Equal(TimeSpan.FromDays(2), settings.pause_days);
        Assert.Equal(999, settings.max_file_length);
    }

    [Fact]
    public void PolicyFeatures_SetTheAccountPolicyRules()
    {
        var policy = new PolicyInfo
        {
            Features =
            [
                new FeaturesInfo { Key = "OUTLOOK_BACKUP_PERIOD", Value = "24" },
                new FeaturesInfo { Key = "can_user_set_sql", Value = "1" },
                new FeaturesInfo { Key = "agent_daemon_mode", Value = "0" },
                new FeaturesInfo { Key = "scheduled_agent_runner", Value = "" }
            ]
        };

        var accountPolicy = Mapper.Map<AccountPolicy>(policy);

        // The backup period feature value "24" is read as hours, so it becomes one day.
        Assert.Equal(TimeSpan.FromDays(1), accountPolicy.EmailBackupFrequency);
        // "1" maps to true and "0" maps to false, and an empty scheduled_agent_runner value gives
        // an empty WorkSchedule.
        Assert.True(accountPolicy.AllowDatabaseBackup);
        Assert.False(accountPolicy.AgentDaemonMode);
        Assert.Empty(accountPolicy.WorkSchedule);
    }
}
