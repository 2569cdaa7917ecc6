/*
 * Declares a message factory for shared logging and licensing data, combining the service, general
 * and activity message factory contracts. It builds logging settings from a minimum level and
 * three output switches, and it builds licensing queries and licensing results.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Factory;

public interface ICommonMessageFactory : IServiceMessageFactory, IMessageFactory, IActivityMessageFactory
{
  LoggingSettings
    CreateLoggingSettings(LogLevel minimumLevel, bool logToConsole, bool logToFile, bool logToHttp);

  /// <summary>
  /// The provider is nullable here but required in CreateLicensingInfo, so a query can be built
  /// without naming one.
  /// </summary>
  LicensingQuery CreateLicensingQuery(LicenseProvider? licenseProvider, string licenseMasterKey,
    string licenseSecondaryKey);

  LicensingInfo CreateLicensingInfo(LicenseProvider licenseProvider, LicensingStatus licensingStatus);
}
