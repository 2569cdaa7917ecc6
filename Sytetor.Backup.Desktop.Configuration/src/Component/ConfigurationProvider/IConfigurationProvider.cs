/*
 * Extends the standard configuration provider and component contracts with async operations that
 * re-read stored items, save items and delete items by key; ConfigurationProvider implements it,
 * and DatabaseBackedConfigurationSource returns it from Build.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Context;

namespace Sytetor.Backup.Desktop.Configuration.Component.ConfigurationProvider;

public interface IConfigurationProvider :
    Microsoft.Extensions.Configuration.IConfigurationProvider, IComponent<IConfigurationContext>
{
    public Task Reload();

    public Task<bool> PersistConfigurationItemsAsync(params ConfigurationItem[] configurationItems);

    public Task<bool> DeleteConfigurationItemsAsync(params string[] configurationItemKeys);
}
