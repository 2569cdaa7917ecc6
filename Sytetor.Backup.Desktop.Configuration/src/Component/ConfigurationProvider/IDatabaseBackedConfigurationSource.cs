using Microsoft.Extensions.Configuration;

namespace Sytetor.Backup.Desktop.Configuration.Component.ConfigurationProvider;

/// <summary>
/// The configuration source over the database-backed provider, as the configuration service builds its root from it.
/// </summary>
public interface IDatabaseBackedConfigurationSource : IConfigurationSource
{
}
