using System;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

/// <summary>
/// Account policy
/// </summary>
public interface IAccountPolicy : IConfigurationObject<AccountPolicy>
{
    /// <summary>
    /// Gets cloud id
    /// </summary>
    long CloudId { get; }

    /// <summary>
    /// Gets name
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets description
    /// </summary>
    string Description { get; }

    /// <summary>
    /// Gets a value indicating whether this account policy is primary to user
    /// </summary>
    /// <value>
    /// <c>true</c> if default value; otherwise, <c>false</c>.
    /// </value>
    bool IsDefault { get; }

    /// <summary>
    /// Gets a value indicating whether this account policy is global
    /// </summary>
    /// <value>
    /// <c>true</c> if global is true; otherwise, <c>false</c>.
    /// </value>
    bool IsGlobal { get; }

    /// <summary>
    /// Gets status
    /// </summary>
    AccountPolicyStatus Status { get; }

    /// <summary>
    /// Gets monitorable file max size
    /// </summary>
    long MonitorableFileMaxSize { get; }

    /// <summary>
    /// Gets extension filter
    /// <para>
    /// This extension filter describes which files will be backed up. Files that not matched will not backup.
    /// </para>
    /// </summary>
    IExtensionFilter ExtensionFilter { get; }

    /// <summary>
    /// Gets a value indicating whether user is allowed to customize monitoring
    /// </summary>
    /// <value>
    ///   <c>true</c> if true; otherwise, <c>false</c>.
    /// </value>
    bool AllowMonitoringCustomization { get; }

    /// <summary>
    /// Gets a value indicating whether [user interface protection].
    /// </summary>
    /// <value>
    ///   <c>true</c> if [user interface protection]; otherwise, <c>false</c>.
    /// </value>
    bool UserInterfaceProtection { get; }

    /// <summary>
    /// Gets the user interface password.
    /// </summary>
    /// <value>
    /// The user interface password.
    /// </value>
    string UserInterfacePassword { get; }

    /// <summary>
    /// Gets a value indicating whether [uninstall protection].
    /// </summary>
    /// <value>
    ///   <c>true</c> if [uninstall protection]; otherwise, <c>false</c>.
    /// </value>
    bool UninstallProtection { get; }

    /// <summary>
    /// Gets the uninstall password.
    /// </summary>
    /// <value>
    /// The uninstall password.
    /// </value>
    string UninstallPassword { get; }

    /// <summary>
    /// Gets a value indicating whether [allow archiving].
    /// </summary>
    bool AllowArchiving { get; }

    /// <summary>
    /// Gets a value indicating whether [allow monitored folder auto archiving].
    /// </summary>
    bool AllowMonitoredFolderAutoArchiving { get; }

    /// <summary>
    /// Gets a value indicating whether [allow permanent stop].
    /// </summary>
    bool AllowPermanentStop { get; }

    /// <summary>
    /// Gets a value indicating whether [use policy defined bandwidths].
    /// </summary>
    bool UsePolicyDefinedBandwidths { get; }

    /// <summary>
    /// Gets the download bandwidth.
    /// </summary>
    Bandwidth DownloadBandwidth { get; }

    /// <summary>
    /// Gets the upload bandwidth.
    /// </summary>
    Bandwidth UploadBandwidth { get; }

    /// <summary>
    /// Gets the bandwidth schedule.
    /// </summary>
    BandwidthScheduleItem[] BandwidthSchedule { get; }

    /// <summary>
    /// Gets a value indicating whether [allow email backup].
    /// </summary>
    bool AllowEmailBackup { get; }

    /// <summary>
    /// Gets the scheduling type.
    /// </summary>
    TimeSpan EmailBackupFrequency { get; }

    /// <summary>
    /// Gets a value indicating email backup method
    /// </summary>
    EmailBackupMethod EmailBackupMethod { get; }

    /// <summary>
    /// Gets a value indicating whether [allow database backup].
    /// </summary>
    bool AllowDatabaseBackup { get; }

    /// <summary>
    /// Gets daemon mode for user
    /// </summary>
    public bool AgentDaemonMode { get; set; }

    /// <summary>
    /// Gets the work schedule.
    /// </summary>
    /// <value>
    /// The work schedule.
    /// </value>
    WorkScheduleItem[] WorkSchedule { get; }

    /// <summary>
    /// Gets the organizational settings identifier.
    /// </summary>
    long OrganizationalSettingsId { get; }

    
    /// <summary>
    /// Gets "Monitored Files Backup" settings
    /// </summary>
    MonitoredFilesBackupSettings MonitoredFiles { get; }
    
}
