/*
 * Declares a component bound to an IApplicationManagerContext. It is started and stopped, reads or
 * applies configuration for one ConfigurationCategory, applies whole configurations from cloud,
 * local, default or request sources, and saves the current configuration. The typed read and the
 * status property aside, each operation yields only a Task<bool>.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

namespace Sytetor.Backup.Desktop.ApplicationManager.Component;

public interface IConfigurationManager : IComponent<IApplicationManagerContext>
{
    IEnumerable<ApplicationStatus> ConfigurationUpdateApplicationStatus { get; }

    Task<bool> StartAsync();

    Task<bool> StopAsync();

    Task<bool> RefreshConfigurationAsync();

    /// <summary>
    /// The type argument must be a reference type implementing IConfigurationObject, and the update
    /// date stays null when a caller omits it.
    /// </summary>
    Task<TServiceBackedConfiguration> ReadCloudConfigurationPartAsync<TServiceBackedConfiguration>(ConfigurationCategory configurationCategory, DateTime? reportedConfigurationUpdateDate = null) where TServiceBackedConfiguration : class, IConfigurationObject;

    Task<bool> ApplyCloudConfigurationPartAsync(ConfigurationCategory configurationCategory, bool freezeApplication, DateTime? reportedConfigurationUpdateDate = null);

    Task<bool> ApplyCloudConfigurationAsync();

    Task<bool> ApplyLocalConfigurationAsync();

    Task<bool> ApplyDefaultConfigurationAsync();

    Task<bool> ApplyConfigurationAsync(ConfigurationUpdateRequestMessage request);

    Task<bool> SaveCurrentConfigurationAsync();
}
