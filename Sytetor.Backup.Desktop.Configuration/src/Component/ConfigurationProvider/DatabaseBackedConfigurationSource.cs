/*
 * Hands an already built provider to a configuration builder: Build ignores the builder and
 * returns the same injected instance on each call, so every configuration built from this source
 * shares one provider and its Data.
 */
using Microsoft.Extensions.Configuration;

namespace Sytetor.Backup.Desktop.Configuration.Component.ConfigurationProvider;

public class DatabaseBackedConfigurationSource : IDatabaseBackedConfigurationSource
{
    private readonly IConfigurationProvider _configurationProvider;

    public DatabaseBackedConfigurationSource(IConfigurationProvider configurationProvider)
    {
        _configurationProvider = configurationProvider;
    }

    public Microsoft.Extensions.Configuration.IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        return _configurationProvider;
    }
}
