/*
 * Cloud service sign-in state. NotAuthenticated is zero, so it is the default.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;

public enum CloudServiceAuthenticationStatus
{
  NotAuthenticated,
  Authenticated
}
