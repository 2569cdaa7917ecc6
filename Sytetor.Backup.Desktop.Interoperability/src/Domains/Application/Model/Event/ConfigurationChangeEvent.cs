/*
 * Defines seven change events, one per configuration kind, each binding its payload type to a
 * single ConfigurationTopic value. Every class follows the same pattern: a static TopicKey lets
 * code name the topic without an instance, and the protected TopicKeyInternal override returns
 * that same value to ChangeEventBase. Adding a configuration kind means adding a subclass with its
 * own topic value, and both members must return the same topic.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event
{
	#region GlobalConfigurationChangedEvent

	public class GlobalConfigurationChangedEvent : ChangeEventBase<GlobalConfiguration, ConfigurationTopic>
	{
		protected override ConfigurationTopic TopicKeyInternal
		{
			get
			{
				return TopicKey;
			}
		}

		/// <summary>
		/// Static so the topic can be read from the type alone. TopicKeyInternal must return this
		/// same value, or lookups by type and by instance would disagree.
		/// </summary>
		public static ConfigurationTopic TopicKey
		{
			get
			{
				return ConfigurationTopic.GlobalConfigurationUpdated;
			}
		}
	}

	#endregion GlobalConfigurationChangedEvent

	#region GlobalPolicyConfigurationChangedEvent

	public class GlobalPolicyConfigurationChangedEvent : ChangeEventBase<GlobalPolicy, ConfigurationTopic>
	{
		protected override ConfigurationTopic TopicKeyInternal
		{
			get
			{
				return TopicKey;
			}
		}

		public static ConfigurationTopic TopicKey
		{
			get
			{
				return ConfigurationTopic.GlobalPolicyUpdated;
			}
		}
	}

	#endregion GlobalPolicyConfigurationChangedEvent

	#region SystemSettingsConfigurationChangedEvent

	public class SystemSettingsConfigurationChangedEvent : ChangeEventBase<SystemSettings, ConfigurationTopic>
	{
		protected override ConfigurationTopic TopicKeyInternal
		{
			get
			{
				return TopicKey;
			}
		}

		public static ConfigurationTopic TopicKey
		{
			get
			{
				return ConfigurationTopic.SystemSettingsUpdated;
			}
		}
	}

	#endregion SystemSettingsConfigurationChangedEvent

	#region AccountPolicyConfigurationChangedEvent

	public class AccountPolicyConfigurationChangedEvent : ChangeEventBase<AccountPolicy, ConfigurationTopic>
	{
		protected override ConfigurationTopic TopicKeyInternal
		{
			get
			{
				return TopicKey;
			}
		}

		public static ConfigurationTopic TopicKey
		{
			get
			{
				return ConfigurationTopic.AccountPolicyUpdated;
			}
		}
	}

	#endregion AccountPolicyConfigurationChangedEvent

	#region FeatureListConfigurationChangedEvent

	public class FeatureListConfigurationChangedEvent : ChangeEventBase<FeatureList, ConfigurationTopic>
	{
		protected override ConfigurationTopic TopicKeyInternal
		{
			get
			{
				return TopicKey;
			}
		}

		public static ConfigurationTopic TopicKey
		{
			get
			{
				return ConfigurationTopic.FeatureListUpdated;
			}
		}
	}

	#endregion FeatureListConfigurationChangedEvent

	#region ServiceLicenseConfigurationChangedEvent

	/// <summary>
	/// Carries the same License payload as LicenseStatusChangedEvent, but it is keyed by a
	/// ConfigurationTopic value rather than an ApplicationTopic one, so the two are separate
	/// topics.
	/// </summary>
	public class ServiceLicenseChangedEvent : ChangeEventBase<License, ConfigurationTopic>
	{
		protected override ConfigurationTopic TopicKeyInternal
		{
			get
			{
				return TopicKey;
			}
		}

		public static ConfigurationTopic TopicKey
		{
			get
			{
				return ConfigurationTopic.ServiceLicenseUpdated;
			}
		}
	}

	#endregion ServiceLicenseConfigurationChangedEvent

	#region PolicyFoldersConfigurationChangedEvent

	public class PolicyFoldersConfigurationChangedEvent : ChangeEventBase<PolicyFolders, ConfigurationTopic>
	{
		protected override ConfigurationTopic TopicKeyInternal
		{
			get
			{
				return TopicKey;
			}
		}

		public static ConfigurationTopic TopicKey
		{
			get
			{
				return ConfigurationTopic.PolicyFoldersUpdated;
			}
		}
	}

	#endregion PolicyFoldersConfigurationChangedEvent

	#region ClientPolicyConfigurationChangedEvent

	/// <summary>
	/// The last of the seven; it follows the same TopicKey and TopicKeyInternal pattern as the
	/// classes above.
	/// </summary>
	public class ClientPolicyConfigurationChangedEvent : ChangeEventBase<ClientPolicy, ConfigurationTopic>
	{
		protected override ConfigurationTopic TopicKeyInternal
		{
			get
			{
				return TopicKey;
			}
		}

		public static ConfigurationTopic TopicKey
		{
			get
			{
				return ConfigurationTopic.ClientPolicyUpdated;
			}
		}
	}

	#endregion ClientPolicyConfigurationChangedEvent
}
