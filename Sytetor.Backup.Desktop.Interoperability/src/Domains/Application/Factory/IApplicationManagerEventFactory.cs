/*
 * Declares how application-manager code builds its status-change events. Each method takes the
 * component that raised the change and the previous and new value of one status, and returns the
 * matching event object. The implementation decides how those values are kept.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Factory;

public interface IApplicationManagerEventFactory : IEventFactory
{
  ApplicationStatusChangedEvent CreateApplicationStatusChangedEvent(IComponent source, ApplicationStatus oldValue,
    ApplicationStatus newValue);

  CloudServiceStatusChangedEvent CreateCloudServiceStatusChangedEvent(IComponent source,
    CloudServiceStatus oldValue, CloudServiceStatus newValue);

  AuthenticationStatusChangedEvent CreateAuthenticationStatusChangedEvent(IComponent source,
    CloudServiceAuthenticationStatus oldValue, CloudServiceAuthenticationStatus newValue);

  InstallationStatusChangedEvent CreateInstallationStatusChangedEvent(IComponent source,
    InstallationStatus oldValue, InstallationStatus newValue);

  /// <summary>
  /// The license event carries whole License objects as its old and new values, not a LicenseStatus
  /// enum value.
  /// </summary>
  LicenseStatusChangedEvent CreateLicenseStatusChangedEvent(IComponent source,
    License oldValue, License newValue);

  CloudServiceQuotaStatusChangedEvent CreateCloudServiceQuotaStatusChangedEvent(IComponent source,
    CloudServiceQuotaStatus oldValue, CloudServiceQuotaStatus newValue);

  /// <summary>
  /// LocalResourcesStatus is a flags enum, so either value may combine several flags.
  /// </summary>
  LocalResourcesStatusChangedEvent CreateLocalResourcesStatusChangedEvent(IComponent source,
    LocalResourcesStatus oldValue, LocalResourcesStatus newValue);
}
