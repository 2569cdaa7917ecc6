/*
 * Pairs agent feature limits with per-platform installation limits.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Installation;

public class FeatureList
{

    public AgentFeatures AgentFeatures { get; set; }
    public InstallationFeatures InstallationFeatures { get; set; }
}
