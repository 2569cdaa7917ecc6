/*
 * Holds a Max count alongside a list of installations.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Installation;

public class InstallationFeature
{

    public int Max { get; set; }
    public IEnumerable<InstallationInfo> Installations { get; set; }
}
