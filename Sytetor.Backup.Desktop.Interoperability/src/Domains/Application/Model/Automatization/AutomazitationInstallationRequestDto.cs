/*
 * Requests an installation for a platform, installation type and local user. The target folder and
 * overwrite flag are marked NotMapped, which keeps them out of the data model.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Automatization;

public class AutomazitationInstallationRequestDto
{
    [NotMapped]
    public string SaveAsFolder { get; set; }

    [NotMapped]
    public bool OverwriteExistingFiles { get; set; }

    public Platform Platform { get; set; }

    public InstallationType InstallationType { get; set; }

    public string LocalUserName { get; set; }
}
