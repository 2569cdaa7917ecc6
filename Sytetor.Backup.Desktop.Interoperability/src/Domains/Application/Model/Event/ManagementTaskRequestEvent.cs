/*
 * Defines two stateful events for management tasks. ManagementTaskRequestEvent carries an incoming
 * ManagementTaskRequest under ManagementTaskRequested, and ManagementTaskResultEvent carries the
 * finished ManagementTask under ManagementTaskCompleted. ManagementTask derives from
 * ManagementTaskRequest and copies the request's subject, action and parameters, so a result still
 * identifies its request through RequestId.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Component.Management;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.RemoteManagement;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event
{
	public class ManagementTaskRequestEvent : StatefulEventBase<ManagementTaskRequest, ApplicationTopic>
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
				return ApplicationTopic.ManagementTaskRequested;
			}
		}
	}

	public class ManagementTaskResultEvent : StatefulEventBase<ManagementTask, ApplicationTopic>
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
				return ApplicationTopic.ManagementTaskCompleted;
			}
		}
	}
}
