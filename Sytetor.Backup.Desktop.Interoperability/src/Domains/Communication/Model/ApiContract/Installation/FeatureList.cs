/*
 * Groups agent features with per-OS installation features as one feature set.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Installation
{
    public class FeatureList
    {
        public AgentFeatures AgentFeatures { get; set; }
        public InstallationFeatures InstallationFeatures { get; set; }
    }
}
