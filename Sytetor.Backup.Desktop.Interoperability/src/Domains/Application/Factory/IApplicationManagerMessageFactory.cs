/*
 * Declares the message factory the application manager uses to build a heartbeat and two request
 * messages: a configuration update request and an application status change request. It inherits
 * the service, general and activity message factory contracts, so one implementation fills all
 * three roles.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.HeartBeat;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Factory;

public interface IApplicationManagerMessageFactory : IServiceMessageFactory, IMessageFactory, IActivityMessageFactory
{
  /// <summary>
  /// Heartbeat creation returns a Task, unlike the other builders here, so callers must await it.
  /// </summary>
  Task<HeartBeatInfo> CreateHeartBeatAsync(string applicationVersion, Platform currentPlatform);

  ConfigurationUpdateRequestMessage CreateConfigurationUpdateRequestMessage(IConfigurationObject configuration,
    ConfigurationSource configurationSource, bool freezeApplicationDuringUpdate, bool updateGlobalConfigurationSource);

  /// <summary>
  /// The requester is typed as object, so any caller can pass itself. The two trailing flags travel
  /// in the request for its handler to act on.
  /// </summary>
  ApplicationStatusChangeRequest CreateApplicationStatusChangeRequestMessage(object requester,
    ApplicationStatus newStatus,
    ApplicationStatusMode newStatusMode, string newStatusDescription, bool publishStatusChangeEvent,
    bool bypassLicenseCheck);
}
