using System.Collections.Generic;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

/// <summary>
/// Represents feature list
/// </summary>
public interface IFeatureList : IConfigurationObject<FeatureList>
{
    /// <summary>
    /// Gets agent features
    /// </summary>
    public IEnumerable<ServiceFeature> AgentFeatures { get; }

    /// <summary>
    /// Gets installation features
    /// </summary>
    public IEnumerable<InstallationFeature> InstallationFeatures { get; }
}
