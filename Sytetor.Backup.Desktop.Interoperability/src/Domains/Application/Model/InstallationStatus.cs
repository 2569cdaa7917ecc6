/*
 * Installation states. Ok is zero, so an uninitialized value reads as Ok.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;

public enum InstallationStatus
{
  Ok,
  NoInstallation,
  InstallationInProgress,
  Failed,
  Deactivated
}
