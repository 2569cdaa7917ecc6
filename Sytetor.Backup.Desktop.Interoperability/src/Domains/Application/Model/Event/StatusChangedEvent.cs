/*
 * Defines seven change events for application-level state, each binding one payload (application,
 * authentication, license, installation, cloud service, quota or local resource status) to a
 * single ApplicationTopic value. Each class has a static TopicKey for lookup by type and a
 * TopicKeyInternal override that returns the same value on an instance.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event
{
	/// <summary>
	/// The payload is the ApplicationStatus value itself; ApplicationStatusDescriptor maps each
	/// such value to a run, pause or stop action.
	/// </summary>
	public class ApplicationStatusChangedEvent : ChangeEventBase<ApplicationStatus, ApplicationTopic>
	{
		protected override ApplicationTopic TopicKeyInternal
		{
			get
			{
				return TopicKey;
			}
		}

		public static ApplicationTopic TopicKey
		{
			get
			{
				return ApplicationTopic.ApplicationStatusChanged;
			}
		}
	}

	public class AuthenticationStatusChangedEvent : ChangeEventBase<CloudServiceAuthenticationStatus, ApplicationTopic>
	{
		protected override ApplicationTopic TopicKeyInternal
		{
			get
			{
				return TopicKey;
			}
		}

		public static ApplicationTopic TopicKey
		{
			get
			{
				return ApplicationTopic.AuthenticationStatusChanged;
			}
		}
	}

	/// <summary>
	/// Uses the same License payload as ServiceLicenseChangedEvent but the
	/// ApplicationTopic.LicenseStatusChanged key, so it is published under a different topic.
	/// </summary>
	public class LicenseStatusChangedEvent : ChangeEventBase<License, ApplicationTopic>
	{
		protected override ApplicationTopic TopicKeyInternal
		{
			get
			{
				return TopicKey;
			}
		}

		public static ApplicationTopic TopicKey
		{
			get
			{
				return ApplicationTopic.LicenseStatusChanged;
			}
		}
	}

	public class InstallationStatusChangedEvent : ChangeEventBase<InstallationStatus, ApplicationTopic>
	{
		protected override ApplicationTopic TopicKeyInternal
		{
			get
			{
				return TopicKey;
			}
		}

		public static ApplicationTopic TopicKey
		{
			get
			{
				return ApplicationTopic.InstallationStatusChanged;
			}
		}
	}

	public class CloudServiceStatusChangedEvent : ChangeEventBase<CloudServiceStatus, ApplicationTopic>
	{
		protected override ApplicationTopic TopicKeyInternal
		{
			get
			{
				return TopicKey;
			}
		}

		public static ApplicationTopic TopicKey
		{
			get
			{
				return ApplicationTopic.CloudServiceStatusChanged;
			}
		}
	}

	public class CloudServiceQuotaStatusChangedEvent : ChangeEventBase<CloudServiceQuotaStatus, ApplicationTopic>
	{
		protected override ApplicationTopic TopicKeyInternal
		{
			get
			{
				return TopicKey;
			}
		}

		public static ApplicationTopic TopicKey
		{
			get
			{
				return ApplicationTopic.CloudServiceQuotaStatusChanged;
			}
		}
	}

	public class LocalResourcesStatusChangedEvent : ChangeEventBase<LocalResourcesStatus, ApplicationTopic>
	{
		protected override ApplicationTopic TopicKeyInternal
		{
			get
			{
				return TopicKey;
			}
		}

		public static ApplicationTopic TopicKey
		{
			get
			{
				return ApplicationTopic.LocalResourcesStatusStatusChanged;
			}
		}
	}
}
