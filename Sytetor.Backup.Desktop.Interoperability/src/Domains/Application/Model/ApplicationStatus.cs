/*
 * Enumerates application lifecycle states. Blank lines group them into startup, required
 * prerequisites and stop reasons, running states, and further states.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;

public enum ApplicationStatus
{
  Idle,
  Initializing,
  InitializationFailed,

  Initialized,

  RequiresCloudServiceConnection,
  RequiresInstallation,
  RequiresAuthentication,
  RequiresCloudConfiguration,
  RequiresLicense,
  RequiresAvailableQuota,
  RequiresFreeDiskSpace,
  StoppedDueAccountPolicyWorkSchedule,
  StoppedDueConfigurationUpdate,
  StoppedDueUserRequest,

  Running,
  FileSynchronizationInProgress,
  PolicySynchronizationInProgress,

  /// <summary>
  /// Members take implicit values by position, so inserting a member earlier renumbers every member
  /// after it.
  /// </summary>
  StoppedDueServiceMaintenance,
  RequiresAuthenticationWithHavingExternalLicense,
  InstallationDeactivated,
  Terminating
}
