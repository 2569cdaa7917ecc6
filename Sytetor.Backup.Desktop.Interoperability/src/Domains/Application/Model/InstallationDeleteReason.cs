/*
 * Why an installation is deleted: the user requested it, or another installation was detected.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;

public enum InstallationDeleteReason
{
  RequestedByUser,
  AnotherInstallationDetected
}
