using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.FileSystemModule;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

/// <summary>
/// Aggregate of all configuration parts. The policy, settings and feature parts are read-only here
/// and change only through Apply. Communication, file system monitoring, license and policy folders
/// can be set directly.
/// </summary>
public interface IGlobalConfiguration : IConfigurationObject<GlobalConfiguration>
{
    /// <summary>
    /// Gets global policy
    /// </summary>
    public IGlobalPolicy GlobalPolicy { get; }

    /// <summary>
    /// Gets client policy
    /// </summary>
    public IClientPolicy ClientPolicy { get; }

    /// <summary>
    /// Gets system settings
    /// </summary>
    public ISystemSettings SystemSettings { get; }

    /// <summary>
    /// Gets account policy
    /// </summary>
    public IAccountPolicy AccountPolicy { get; }

    /// <summary>
    /// Gets policy folders
    /// </summary>
    public IPolicyFolders PolicyFolders { get; set; }

    /// <summary>
    /// Gets feature list
    /// </summary>
    public IFeatureList FeatureList { get; }

    /// <summary>
    /// Gets communication configuration
    /// </summary>
    CommunicationServiceConfiguration Communication { get; set; }

    /// <summary>
    /// Gets file system monitoring configuration
    /// </summary>
    FileSystemMonitoringConfiguration FileSystemMonitoring { get; set; }

    /// <summary>
    /// Gets service license
    /// </summary>
    License ServiceLicense { get; set; }

    /// <summary>
    /// Applies changes on configuration
    /// </summary>
    /// <typeparam name="TConfigurationPart">The type of the t configuration part.</typeparam>
    /// <param name="changeSource">The change source.</param>
    /// <param name="configurationPart">The configuration part.</param>
    /// <param name="exception">The exception.</param>
    bool Apply<TConfigurationPart>(
        IComponent changeSource,
        TConfigurationPart configurationPart,
        out ComponentExceptionBase exception
    )
        where TConfigurationPart : IConfigurationObject;
}
