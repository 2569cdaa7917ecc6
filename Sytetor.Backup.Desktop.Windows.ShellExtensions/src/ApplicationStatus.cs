/*
 * Numbered lifecycle states of the agent application, from idle and initialization through missing
 * prerequisites, stopped and running states, to termination. ApiClientStatic compares the agent's
 * numeric StatusCode against a range rather than against these members.
 */
namespace Sytetor.Backup.Desktop.Windows.ShellExtensions
{
    public enum ApplicationStatus
    {
        Idle = 0,
        Initializing = 1,
        InitializationFailed = 2,
        Initialized = 3,
        RequiresCloudServiceConnection = 4,
        RequiresInstallation = 5,
        RequiresAuthentication = 6,
        RequiresCloudConfiguration = 7,
        RequiresLicense = 8,
        RequiresAvailableQuota = 9,
        RequiresFreeDiskSpace = 10,
        StoppedDueAccountPolicyWorkSchedule = 11,
        StoppedDueConfigurationUpdate = 12,
        StoppedDueUserRequest = 13,
        Running = 14,
        FileSynchronizationInProgress = 15,
        PolicySynchronizationInProgress = 16,
        StoppedDueServiceMaintenance = 17,
        RequiresAuthenticationWithHavingExternalLicense = 18,
        Terminating = 19,
    }
}
