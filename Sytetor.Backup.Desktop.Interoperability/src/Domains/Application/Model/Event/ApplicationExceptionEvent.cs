/*
 * A stateful event that carries an Exception under ApplicationTopic.ExceptionOccurred. The static
 * TopicKey gives the topic from the type alone, and TopicKeyInternal returns the same value on an
 * instance.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event
{
	public class ApplicationExceptionEvent : StatefulEventBase<Exception, ApplicationTopic>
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
				return ApplicationTopic.ExceptionOccurred;
			}
		}
	}
}
