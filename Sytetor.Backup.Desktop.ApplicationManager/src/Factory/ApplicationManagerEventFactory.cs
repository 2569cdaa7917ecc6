/*
 * Builds status-change event objects, one method per kind of status: application, cloud service,
 * authentication, installation, license, cloud quota and local resources. Every method takes the
 * same path, filling a new event through an object initializer with a fresh Guid as Id, the local
 * clock time as Date, the given source component, and the old and new values exactly as passed.
 * These methods read and write no fields, so they can be called in any order and each call yields
 * a distinct event.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

namespace Sytetor.Backup.Desktop.ApplicationManager.Factory
{
    /// <summary>
    /// The creation methods below call no members inherited from EventFactory and add no fields of
    /// their own.
    /// </summary>
    public class ApplicationManagerEventFactory : EventFactory, IApplicationManagerEventFactory
    {
        /// <summary>
        /// Nothing is validated here: a null source, or old and new values that are equal, still
        /// produce an event, so callers decide whether a change is worth reporting.
        /// </summary>
        public ApplicationStatusChangedEvent CreateApplicationStatusChangedEvent(IComponent source,
            ApplicationStatus oldValue, ApplicationStatus newValue)
        {
            // DateTime.Now gives local time, so Date follows system clock and time zone changes;
            // two calls with identical arguments still differ in Id.
            return new ApplicationStatusChangedEvent
            {
                Id = Guid.NewGuid(),
                Date = DateTime.Now,
                Source = source,
                OldValue = oldValue,
                NewValue = newValue
            };
        }

        /// <summary>
        /// Same pattern as the application status event; only the event and value types change.
        /// </summary>
        public CloudServiceStatusChangedEvent CreateCloudServiceStatusChangedEvent(IComponent source,
            CloudServiceStatus oldValue, CloudServiceStatus newValue)
        {
            return new CloudServiceStatusChangedEvent
            {
                Id = Guid.NewGuid(),
                Date = DateTime.Now,
                Source = source,
                OldValue = oldValue,
                NewValue = newValue
            };
        }

        /// <summary>
        /// Takes CloudServiceAuthenticationStatus values but returns
        /// AuthenticationStatusChangedEvent, whose name drops the CloudService prefix.
        /// </summary>
        public AuthenticationStatusChangedEvent CreateAuthenticationStatusChangedEvent(IComponent source,
            CloudServiceAuthenticationStatus oldValue,
            CloudServiceAuthenticationStatus newValue)
        {
            return new AuthenticationStatusChangedEvent
            {
                Id = Guid.NewGuid(),
                Date = DateTime.Now,
                Source = source,
                OldValue = oldValue,
                NewValue = newValue
            };
        }

        /// <summary>
        /// Installation status follows the same Id, Date, Source, OldValue and NewValue filling.
        /// </summary>
        public InstallationStatusChangedEvent CreateInstallationStatusChangedEvent(IComponent source,
            InstallationStatus oldValue, InstallationStatus newValue)
        {
            return new InstallationStatusChangedEvent
            {
                Id = Guid.NewGuid(),
                Date = DateTime.Now,
                Source = source,
                OldValue = oldValue,
                NewValue = newValue
            };
        }

        /// <summary>
        /// Unlike the others, the values are License objects rather than a status type, stored as
        /// they are handed in.
        /// </summary>
        public LicenseStatusChangedEvent CreateLicenseStatusChangedEvent(IComponent source, License oldValue,
            License newValue)
        {
            return new LicenseStatusChangedEvent
            {
                Id = Guid.NewGuid(),
                Date = DateTime.Now,
                Source = source,
                OldValue = oldValue,
                NewValue = newValue
            };
        }

        /// <summary>
        /// Quota changes use the same initializer layout as the other creators.
        /// </summary>
        public CloudServiceQuotaStatusChangedEvent CreateCloudServiceQuotaStatusChangedEvent(IComponent source,
            CloudServiceQuotaStatus oldValue, CloudServiceQuotaStatus newValue)
        {
            return new CloudServiceQuotaStatusChangedEvent
            {
                Id = Guid.NewGuid(),
                Date = DateTime.Now,
                Source = source,
                OldValue = oldValue,
                NewValue = newValue
            };
        }

        /// <summary>
        /// A new creator should copy this shape so every event carries Id, Date and Source.
        /// </summary>
        public LocalResourcesStatusChangedEvent CreateLocalResourcesStatusChangedEvent(IComponent source,
            LocalResourcesStatus oldValue, LocalResourcesStatus newValue)
        {
            return new LocalResourcesStatusChangedEvent
            {
                Id = Guid.NewGuid(),
                Date = DateTime.Now,
                Source = source,
                OldValue = oldValue,
                NewValue = newValue
            };
        }
    }
}
