/*
 * Says where an application status came from: determined, enforced, set by an administrator, or
 * enforced by the application.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;

public enum ApplicationStatusMode
{
  Determined,
  Enforced,
  AdministratorDefined,
  EnforcedByApplication
}
