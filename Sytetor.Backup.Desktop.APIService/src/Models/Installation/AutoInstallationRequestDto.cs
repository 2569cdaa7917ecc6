/*
 * Exposes the inherited auto-installation request data as an API model without adding members.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;

namespace Sytetor.Backup.Desktop.APIService.Models.Installation;

public class AutoInstallationRequestDto : AutoInstallationRequestData
{

}
