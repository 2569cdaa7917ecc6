/*
 * Serves key/value settings stored as Configuration rows in a repository to
 * Microsoft.Extensions.Configuration, and writes changes back to that repository. Load blocks on
 * Reload, which reads every row and replaces Data with a case-insensitive map from key to value.
 * PersistConfigurationItemsAsync and DeleteConfigurationItemsAsync change only the stored rows and
 * leave Data as it is, so their effect shows after the next Reload. The freeze, thaw and dispose
 * members of the component contract do no work.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.Configuration.Component.ConfigurationProvider;

public class ConfigurationProvider : Microsoft.Extensions.Configuration.ConfigurationProvider,
    IConfigurationProvider
{
    private readonly ILogger<ConfigurationProvider> _logger;
    
    /// <summary>
    /// Supplies a separate repository that DeleteConfigurationItemsAsync uses only for its lookup
    /// query; every write goes through _configurationRepository.
    /// </summary>
    private readonly Func<IDataEntityRepository<Interoperability.Domains.DataAccess.Model.Configuration, long>> _configurationRepositoryFactory;
    
    private readonly IDataEntityRepository<Interoperability.Domains.DataAccess.Model.Configuration, long> _configurationRepository;

    public Guid Id
    {
        get; 
        set;
    }

    public string Name
    {
        get; 
        set;
    }
    /// <summary>
    /// Holds the ObjectFactory that PersistConfigurationItemsAsync uses to build new Configuration
    /// rows.
    /// </summary>
    public IConfigurationContext Context { get; }
    public ComponentStatus Status { get; set; }

    public ILogger Logger => _logger;

    /// <summary>
    /// Both freeze hooks report success without changing any state.
    /// </summary>
    public Task<bool> FreezeAsync()
    {
        return Task.FromResult(true);
    }

    public Task<bool> DeFreezeAsync()
    {
        return Task.FromResult(true);
    }

    public ConfigurationProvider(
        Func<IDataEntityRepository<Interoperability.Domains.DataAccess.Model.Configuration, long>> configurationRepositoryFactory,
        IDataEntityRepository<Interoperability.Domains.DataAccess.Model.Configuration, long> configurationRepository,
        IConfigurationContext context,
        ILogger<ConfigurationProvider> logger
        )
    {
        Context = context;
        _logger = logger;
        _configurationRepositoryFactory = configurationRepositoryFactory;
        _configurationRepository = configurationRepository;
    }

    public override void Load()
    {
        // The base Load contract is synchronous, so this blocks the calling thread until the
        // repository read finishes; a failing read surfaces here wrapped in an AggregateException.
        Reload().Wait();
    }

    public async Task Reload()
    {
        var configurationItems =
            await _configurationRepository
                .GetAllAsync();

        Data.Clear();

        // Keys are case-insensitive, as in the base provider. ToDictionary throws on duplicate keys,
        // so the repository must hold each key at most once, in any letter case, or the reload fails.
        Data = configurationItems.ToDictionary(
            configuration => configuration.Key,
            c => c.Value,
            StringComparer.OrdinalIgnoreCase
        );
    }

    /// <summary>
    /// Loads a snapshot of all stored rows first, then matches each valid input item against it by
    /// key; invalid items are logged and skipped, and the method returns true once the writes
    /// complete. Example: with a stored row 'Port'='80', the input 'PORT'='90' changes that row to
    /// '90' and keeps its key 'Port', while 'Host'='x' with no stored match becomes a new row.
    /// </summary>
    public async Task<bool> PersistConfigurationItemsAsync(params ConfigurationItem[] configurationItems)
    {
        var oldConfigurationItems =
            (await _configurationRepository
                .GetAllAsync()).ToList();

        var newConfigurationItems =
            new List<Interoperability.Domains.DataAccess.Model.Configuration>();

        var needUpdateConfigurationItems = new List<Interoperability.Domains.DataAccess.Model.Configuration>();
        
        foreach (var configurationItem in configurationItems)
        {
            if (!configurationItem.IsValid)
            {
                _logger.LogWarning("Configuration item '{Key}' is not saved. {Description}", configurationItem.Key, configurationItem.Description);
                continue;
            }
            
            // Keys are compared ignoring letter case, as the configuration dictionary does, so a
            // differently cased key updates the stored row.
            var oldConfigurationItem = oldConfigurationItems.FirstOrDefault(config => string.Equals(config.Key, configurationItem.Key, StringComparison.OrdinalIgnoreCase));

            if (oldConfigurationItem is not null)
            {
                var configuration = oldConfigurationItem;
                // Changes the value on the row object loaded from the repository, keeping its
                // stored key and letter case, and queues that object for UpdateRangeAsync.
                configuration.Value = configurationItem.Value;
                needUpdateConfigurationItems.Add(configuration);
            }
            else if (newConfigurationItems.FirstOrDefault(config => string.Equals(config.Key, configurationItem.Key, StringComparison.OrdinalIgnoreCase)) is { } queuedConfiguration)
            {
                queuedConfiguration.Value = configurationItem.Value;
            }
            else
            {
                var configuration =
                    Context.ObjectFactory.CreateConfigurationItem(configurationItem.Key, configurationItem.Value, dataTypeName: "String");
                
                newConfigurationItems.Add(configuration);
            }
        }

        // Updates run before inserts; input items that share a new key make one new row, holding
        // the last item's value.
        if (needUpdateConfigurationItems.Any())
        {
            await _configurationRepository.UpdateRangeAsync(needUpdateConfigurationItems);
        }
        
        if (newConfigurationItems.Any())
        {
            await _configurationRepository.CreateRangeAsync(newConfigurationItems);
        }

        return true;
    }

    /// <summary>
    /// Uses a repository from the factory inside ScopeAsync to find the rows whose keys appear in
    /// configurationItemKeys, then deletes them through the injected repository and returns that
    /// call's result. Key matching here uses Contains rather than the OrdinalIgnoreCase comparison
    /// used by Reload and PersistConfigurationItemsAsync.
    /// </summary>
    public async Task<bool> DeleteConfigurationItemsAsync(params string[] configurationItemKeys)
    {
        var deleteRangeConfigurationItems = await
            _configurationRepositoryFactory
                .ScopeAsync(async repository =>
                    {
                        return (await repository
                                    .QueryLazyAsync(
                                        config => configurationItemKeys.Contains(config.Key)))
                            .ToList();
                    }
                );

        return await
            _configurationRepository
                .DeleteRangeAsync(deleteRangeConfigurationItems);
    }
    
    /// <summary>
    /// Disposing does nothing, and neither repository is released here.
    /// </summary>
    public void Dispose()
    {
        //IGNORE
    }

    public ValueTask DisposeAsync()
    {
        //IGNORE
        return default(ValueTask);
    }
    public Func<Task>? SelfDisposeAsync { get; set; }
}
