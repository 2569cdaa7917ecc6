/*
 * Reports an installation type and an operating system, both as strings.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Installation;

public class InstallationReport
{
    public string InstallationType { get; set; }
    public string OperatingSystem { get; set; }
}
