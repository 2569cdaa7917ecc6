/*
 * Holds the process-wide runtime state (status, tokens, licensing, schedules, bandwidth, logging
 * switches) and derives effective limits from the injected global configuration. Refresh computes
 * the monitorable file size cap, picks download and upload bandwidth by precedence, pushes
 * throttling limits into the shared static throttle, and chooses the monitored-files settings.
 * GetWorkScheduleAppliedApplicationStatusAsync finds the work and bandwidth schedule items
 * covering the current time of day, calls Refresh only when either item changed, and maps the
 * schedule mode to an application status. Defaults come from static members of IRuntimeInfo, and
 * the Mode of the shared default work schedule item is rewritten here.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Notification;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.HeartBeat;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Utility.Streams;
using Serilog.Core;
using Serilog.Events;
using File = System.IO.File;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common;

public class RuntimeInfo : IRuntimeInfo
{
    private readonly IGlobalConfiguration _globalConfiguration;
    private readonly object _garbageCollectionLock = new();
    private readonly TimeSpan _garbageCollectionMinFrequency = TimeSpan.FromSeconds( 5 );
    private readonly TimeSpan _garbageCollectionMinForceFrequency = TimeSpan.FromSeconds( 30 );
    private readonly TimeSpan _garbageCollectionMaxForceFrequency = TimeSpan.FromSeconds( 180 );
    private DateTime _lastGarbageCollectionTime = DateTime.MinValue;
    private DateTime _lastForcedGarbageCollectionTime = DateTime.MinValue;

    public string DiagnosticsFolderPath { get; } = Path.Join( IRuntimeInfo.WorkspacePathS, "Data", "Diagnostics" );
    public string CurrentAccountUser { get; set; } = string.Empty;
    public ApplicationStatusDescriptor Application { get; } = new() { Status = ApplicationStatus.Idle, StatusMode = ApplicationStatusMode.Determined, StatusDescription = "" };
    public IList<LicensingInfo> LicensingStatus { get; set; } = new List<LicensingInfo>();

    /// <inheritdoc />
    public InstallationStatus InstallationStatus { get; set; } = InstallationStatus.NoInstallation;

    /// <inheritdoc />
    public CloudServiceQuotaStatus QuotaStatus { get; set; } = CloudServiceQuotaStatus.NoQuota;


    public DateTime HeartBeatSendDate { get; set; } = DateTime.MinValue;
    public Bandwidth DownloadBandwidth { get; set; } = IRuntimeInfo.DefaultDownloadBandwidth;
    public Bandwidth UploadBandwidth { get; set; } = IRuntimeInfo.DefaultUploadBandwidth;
    public IList<Domains.Common.Notification.Notification> Notifications { get; } = new List<Domains.Common.Notification.Notification>();
    public BandwidthScheduleItem CurrentBandwidthSchedule { get; set; } = IRuntimeInfo.DefaultBandwidthScheduleItem;
    public WorkScheduleItem CurrentWorkSchedule { get; set; } = IRuntimeInfo.DefaultWorkScheduleItem;
    public LoggingLevelSwitch LogLevelSwitch { get; set; } = new( LogEventLevel.Verbose );
    public LogSinks LogSinks { get; set; } = LogSinks.Console | LogSinks.File | LogSinks.Http;
    public IDictionary<DateTime, string> UnauthorizedBackendCalls { get; set; } = new ConcurrentDictionary<DateTime, string>();
    public IMonitoredFilesBackupSettings MonitoredFilesBackupSettings { get; set; } = IRuntimeInfo.DefaultMonitoredFilesBackupSettings;

    public RuntimeInfo( IGlobalConfiguration globalConfiguration )
    {
        _globalConfiguration = globalConfiguration;
    }

    public AppConfiguration Configuration => IRuntimeInfo.ConfigurationS;

    public string CurrentOsUser { get; set; }

    public CloudServiceStatus CloudServiceStatus { get; set; }
    public CloudServiceAuthenticationStatus AuthenticationStatus { get; set; }
    public bool HasValidLicense { get; set; }
    public LocalResourcesStatus ResourcesStatus { get; set; }
    public DataAccess.Model.Installation ActiveInstallation { get; set; }
    public DateTime UserAttemptedAuthenticationAt { get; set; }
    public long MonitorableFileMaxSize { get; set; }
    public string LatestProductVersion { get; set; }

    /// <inheritdoc />
    public bool HasEncryptionKey { get; set; }

    /// <inheritdoc />
    public bool HasCloudConfiguration { get; set; }

    /// <inheritdoc />
    public bool EventPublishingEnabled { get; set; }


    /// <inheritdoc />
    public bool HasActiveFileSynchronization { get; set; }

    public bool IsUserInterfaceLocked { get; set; }

    public string CloudServiceToken { get; set; }
    public string CloudServiceRefreshToken { get; set; }
    public UserInfo UserInfo { get; set; }

    /// <inheritdoc />
    public ILogger CentralLogger => IRuntimeInfo.CentralLoggerS;

    public HeartBeatSendResponseInfo LastHeartBeatResponse { get; set; }

    public IEnumerable<Folder> ReInstallFolders { get; set; }

    /// <summary>
    /// Always reports success with "OK", whatever the current state.
    /// </summary>
    public bool Validate( out string validationResult )
    {
        validationResult = "OK";
        return true;
    }

    public void Refresh()
    {
        // Takes the smaller of the account-policy and system limits, e.g. policy 100,000,000 and
        // system 50,000,000 give 50,000,000; the N0 strings below only add thousand separators for
        // the log.
        MonitorableFileMaxSize = Math.Min( _globalConfiguration.AccountPolicy.MonitorableFileMaxSize, _globalConfiguration.SystemSettings.max_file_length );
        var monitorableFileMaxSizePreferredValue = $"{MonitorableFileMaxSize:N0}";
        var monitorableFileMaxSizePolicyValue = $"{_globalConfiguration.AccountPolicy.MonitorableFileMaxSize:N0}";
        var monitorableFileMaxSizeSystemValue = $"{_globalConfiguration.SystemSettings.max_file_length:N0}";

        CentralLogger.LogDebug( "The monitorable max length is set: {monitorableFileMaxSizePreferredValue}. Policy value: {monitorableFileMaxSizePolicyValue}, System settings value: {monitorableFileMaxSizeSystemValue}",
            monitorableFileMaxSizePreferredValue,
            monitorableFileMaxSizePolicyValue,
            monitorableFileMaxSizeSystemValue );


        // Precedence is current bandwidth schedule item, then account policy, then client policy,
        // then the default, taking the first whose Enabled is true; upload below follows the same
        // order.
        DownloadBandwidth = CurrentBandwidthSchedule.DownloadBandwidth.Enabled ? CurrentBandwidthSchedule.DownloadBandwidth
            : _globalConfiguration.AccountPolicy.DownloadBandwidth.Enabled ? _globalConfiguration.AccountPolicy.DownloadBandwidth
            : _globalConfiguration.ClientPolicy.DownloadBandwidth.Enabled ? _globalConfiguration.ClientPolicy.DownloadBandwidth : IRuntimeInfo.DefaultDownloadBandwidth;

        UploadBandwidth = CurrentBandwidthSchedule.UploadBandwidth.Enabled ? CurrentBandwidthSchedule.UploadBandwidth
            : _globalConfiguration.AccountPolicy.UploadBandwidth.Enabled ? _globalConfiguration.AccountPolicy.UploadBandwidth
            : _globalConfiguration.ClientPolicy.UploadBandwidth.Enabled ? _globalConfiguration.ClientPolicy.UploadBandwidth : IRuntimeInfo.DefaultUploadBandwidth;


        // The throttling period is set only while initializing; in any other status the existing
        // period is kept.
        if ( Application.Status == ApplicationStatus.Initializing )
        {
            SharedThrottleStreamStatic.ThrottlingPeriod = TimeSpan.FromMilliseconds( 100 );
        }

        // Limit per period is the rate in BandwidthUnit.Bps, floored at 10,240 and divided by ten,
        // e.g. 1,000,000 gives 100,000 and 5,000 is raised to 10,240, giving 1,024; a disabled
        // bandwidth gives 0.
        SharedThrottleStreamStatic.ReadThrottlingLimit =
            ( ulong )( DownloadBandwidth.Enabled ? ( long )( Math.Max( DownloadBandwidth.ConvertTo( BandwidthUnit.Bps )!.Value, 10 * 1024ul ) / 10ul ) : 0 );
        SharedThrottleStreamStatic.WriteThrottlingLimit =
            ( ulong )( UploadBandwidth.Enabled ? ( long )( Math.Max( UploadBandwidth.ConvertTo( BandwidthUnit.Bps )!.Value, 10 * 1024ul ) / 10ul ) : 0 );

        // Account-policy monitored files win when non-null, else the client policy, else the
        // default; the override flag below then forces the client policy regardless of the account
        // setting.
        MonitoredFilesBackupSettings = _globalConfiguration.AccountPolicy.MonitoredFiles ?? (IMonitoredFilesBackupSettings)_globalConfiguration.ClientPolicy ?? IRuntimeInfo.DefaultMonitoredFilesBackupSettings;
        if ( _globalConfiguration.ClientPolicy.OverrideOrganizationalBackupModeSettings )
        {
            MonitoredFilesBackupSettings = _globalConfiguration.ClientPolicy;
        }

        CentralLogger.LogDebug( "Monitored files backup settings: {monitoredFilesBackupSettings}", MonitoredFilesBackupSettings.ToStringA() );
    }

    /// <summary>
    /// Returns the status to apply under the account work schedule, refreshing derived limits as a
    /// side effect when the active schedule items change.
    /// </summary>
    public ApplicationStatus GetWorkScheduleAppliedApplicationStatusAsync()
    {
        // The schedule is only applied when the status is Initialized or
        // StoppedDueAccountPolicyWorkSchedule, or the requested action is Run; otherwise the
        // current status is returned as is.
        if ( Application.Status != ApplicationStatus.Initialized && Application.StatusAction != ApplicationAction.Run &&
             Application.Status != ApplicationStatus.StoppedDueAccountPolicyWorkSchedule )
        {
            return Application.Status;
        }

        // Must run before the lookup below, because the default item returned when no rule matches
        // takes its Mode from this call.
        SetDefaultWorkScheduleBehaviour( _globalConfiguration.AccountPolicy.WorkSchedule );

        // Current local time of day to whole seconds, comparable with the From and To bounds of
        // schedule items.
        var now = TimeSpan.FromHours( DateTime.Now.Hour )
            .Add( TimeSpan.FromMinutes( DateTime.Now.Minute ) )
            .Add( TimeSpan.FromSeconds( DateTime.Now.Second ) );

        // First rule whose inclusive From–To range contains now; a null list or no match falls
        // back to the default item, and bandwidth is looked up the same way.
        var workSchedule = _globalConfiguration.AccountPolicy.WorkSchedule?.FirstOrDefault( schedule => schedule.From <= now && schedule.To >= now ) ?? IRuntimeInfo.DefaultWorkScheduleItem;
        var bandwidthSchedule = _globalConfiguration.AccountPolicy.BandwidthSchedule?.FirstOrDefault( schedule => schedule.From <= now && schedule.To >= now ) ?? IRuntimeInfo.DefaultBandwidthScheduleItem;

        // Captured before the assignments so Refresh runs only when either active item differs,
        // keeping bandwidth and throttling in step with the schedule.
        var scheduleChanged = CurrentWorkSchedule != workSchedule || CurrentBandwidthSchedule != bandwidthSchedule;

        CurrentWorkSchedule = workSchedule;
        CurrentBandwidthSchedule = bandwidthSchedule;

        if ( scheduleChanged )
        {
            Refresh();
        }

        // Online with an action other than Run, or Offline with an action other than Stop, yields
        // Running or StoppedDueAccountPolicyWorkSchedule from the mode; e.g. Offline with action
        // Run gives StoppedDueAccountPolicyWorkSchedule, while Online with action Run keeps the
        // current status.
        return CurrentWorkSchedule.Mode == RunningMode.Online && Application.StatusAction != ApplicationAction.Run ||
               CurrentWorkSchedule.Mode == RunningMode.Offline && Application.StatusAction != ApplicationAction.Stop
            ? CurrentWorkSchedule.Mode != RunningMode.Online ? ApplicationStatus.StoppedDueAccountPolicyWorkSchedule : ApplicationStatus.Running
            : Application.Status;
    }

    /// <summary>
    /// Mutates the shared default item: when every rule is Online, times outside the listed windows
    /// become Offline; a null or empty list, or any non-Online rule, leaves the default Online.
    /// </summary>
    protected void SetDefaultWorkScheduleBehaviour( WorkScheduleItem[] workScheduleRules )
    {
        IRuntimeInfo.DefaultWorkScheduleItem.Mode = workScheduleRules is not null && workScheduleRules.Any() && workScheduleRules.All( item => item.Mode == RunningMode.Online ) ? RunningMode.Offline : RunningMode.Online;
    }

    /// <summary>
    /// True when the folder already exists or creation reports it existing afterwards.
    /// </summary>
    public bool CreateFolder( string path, string description )
    {
        return Directory.Exists( path ) || Directory.CreateDirectory( path ).Exists;
    }

    public bool CreateFile( string path, string description )
    {
        if ( File.Exists( path ) )
        {
            return true;
        }

        // Creates an empty file and closes the handle at once so it is not held open; existence is
        // then checked again.
        File.Create( path ).Close();
        return File.Exists( path );
    }

    public FileSystemEntryReference GetSystemRootReference()
    {
        // Fixed entry named "system root" pointing at IRuntimeInfo.SystemRootPath.
        return new FileSystemEntryReference { Name = "system root", Path = IRuntimeInfo.SystemRootPath };
    }
}
