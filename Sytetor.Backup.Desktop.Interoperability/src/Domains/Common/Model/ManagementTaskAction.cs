/*
 * Actions a management task can carry, with implicit values from 0 for Reset to 11 for
 * PerformanceProfiling.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;


public enum ManagementTaskAction
{
    Reset,
    Restart,
    ServiceRestart,
    Start,
    Stop,
    Diagnose,
    Troubleshoot,
    Verify,
    SyncWithCloud,
    Maintenance,
    LocalWorkspacePull,
    PerformanceProfiling
}
