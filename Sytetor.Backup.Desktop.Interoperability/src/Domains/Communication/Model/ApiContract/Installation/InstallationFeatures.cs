/*
 * One InstallationFeature for each platform: macOS, Linux and Windows.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Installation;

public class InstallationFeatures
{
    public InstallationFeature MacOs { get; set; }
    public InstallationFeature Linux { get; set; }
    public InstallationFeature Windows { get; set; }
}
