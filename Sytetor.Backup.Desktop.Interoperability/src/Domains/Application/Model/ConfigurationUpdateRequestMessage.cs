/*
 * Carries a new configuration object and its source to whatever applies it. Flags say whether to
 * freeze the application during the update and whether to update the global configuration source.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model
{
	public class ConfigurationUpdateRequestMessage
	{
		public IConfigurationObject NewConfiguration
		{
			get;
			set;
		}

		public ConfigurationSource ConfigurationSource
		{
			get;
			set;
		}

		public bool FreezeApplicationDuringUpdate
		{
			get;
			set;
		}

		public bool UpdateGlobalConfigurationSource
		{
			get;
			set;
		}
	}
}
