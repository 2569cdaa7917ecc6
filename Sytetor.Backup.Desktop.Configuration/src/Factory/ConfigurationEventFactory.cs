/*
 * Builds the event that reports a change of client policy, carrying the policy before and after
 * the change and the object that raised it.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using System;

namespace Sytetor.Backup.Desktop.Configuration.Factory
{
    public class ConfigurationEventFactory : EventFactory, IConfigurationEventFactory
    {
        public ClientPolicyConfigurationChangedEvent CreateClientPolicyConfigurationChangedEvent(object source, ClientPolicy oldValue, ClientPolicy newValue)
        {
            // Each call gets a new Guid and a local-time stamp from DateTime.Now, not UTC; the
            // topic is the string form of the event type's TopicKey.
            return new ClientPolicyConfigurationChangedEvent()
            {
                Id = Guid.NewGuid(),
                Date = DateTime.Now,
                Topic = ClientPolicyConfigurationChangedEvent.TopicKey.ToString(),
                Source = source,
                OldValue = oldValue,
                NewValue = newValue
            };
        }
    }
}
