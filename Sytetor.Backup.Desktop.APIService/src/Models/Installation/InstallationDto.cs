/*
 * Carries an installation's target platform, installation type and local user name as plain
 * settable properties, with no validation or defaults.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;

namespace Sytetor.Backup.Desktop.APIService.Models.Installation;

public class InstallationDto
{
    public Platform Platform { get; set; }

    public Interoperability.Domains.Installation.Model.InstallationType InstallationType { get; set; }
    public string LocalUserName { get; set; }
}
