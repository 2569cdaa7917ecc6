/*
 * Two restart choices; RestartService is 0 and so the default.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;

public enum SynchronizationDiagnosticsFailBehavior
{
    RestartService,
    RestartModules
}
