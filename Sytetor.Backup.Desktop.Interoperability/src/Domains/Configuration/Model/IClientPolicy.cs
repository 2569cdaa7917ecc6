using System;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

/// <summary>
/// Client policy configuration object
/// </summary>
public interface IClientPolicy : IConfigurationObject<ClientPolicy>, IMonitoredFilesBackupSettings
{
    /// <summary>
    /// Gets language code
    /// </summary>
    string LanguageCode { get; }

    /// <summary>
    /// Gets or sets download speed
    /// </summary>
    Bandwidth DownloadBandwidth { get; set; }

    /// <summary>
    /// Gets or sets upload speed
    /// </summary>
    Bandwidth UploadBandwidth { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether [allow email backup intervention].
    /// </summary>
    bool AllowEmailBackupIntervention { get; set; }

    /// <summary>
    /// Gets sql backup directory path
    /// </summary>
    string SqlBackupDirectoryPath { get; }

    /// <summary>Gets or sets active installation id</summary>
    long ActiveInstallationId { get; set; }

    /// <summary>
    /// Gets or sets min size of the free space for database backup
    /// </summary>
    long MinFreeSpaceForDatabaseBackup { get; set; }

    /// <summary>
    /// Gets or sets change date of the username to refresh organizational directory
    /// </summary>
    DateTime UsernameChangeDate { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether [shell extensions enabled].
    /// </summary>
    bool ShellExtensionsEnabled { get; set; }


    /// <summary>
    /// Gets or sets monitored files backup mode
    /// </summary>
    public MonitoredFilesBackupMode MonitoredFilesBackupMode { get; }

    /// <summary>
    /// Gets or sets monitored files backup period
    /// </summary>
    TimeSpan MonitoredFilesBackupPeriod { get; }

    /// <summary>
    /// Gets or sets monitored files backup schedule
    /// </summary>
    TimeSpan[] MonitoredFilesBackupSchedule { get; }

    /// <summary>
    /// Gets or sets monitored files backup schedule days
    /// </summary>
    DayOfWeek[] MonitoredFilesBackupScheduleDays { get; }

    /// <summary>
    /// Gets or sets monitored files instant backup extensions filter
    /// </summary>
    IExtensionFilter MonitoredFilesInstantBackupExtensionsFilter { get; }

    /// <summary>
    /// Gets or sets a value indicating whether [override organizational "backup monitored files" settings].
    /// </summary>
    bool OverrideOrganizationalBackupModeSettings { get; }

    /// <summary>
    /// Gets or sets as value indicating anotherInstallationDetected exist on agent
    /// </summary>
    public bool AnotherInstallationDetected { get; set; }
}
