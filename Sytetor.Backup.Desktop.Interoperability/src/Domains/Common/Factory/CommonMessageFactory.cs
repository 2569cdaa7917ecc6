/*
 * Builds settings and licensing objects by copying each argument into a new instance, on top of
 * the service message factory it inherits. Nothing is validated or cached, so every call returns a
 * fresh object. Both licensing objects start with an empty AdditionalData dictionary, so callers
 * can add entries without creating it first.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using IComponent = Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.IComponent;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Factory;

public class CommonMessageFactory : ServiceMessageFactory, ICommonMessageFactory
{   
    /// <summary>
    /// Each flag is copied unchanged, so all three may be false.
    /// </summary>
    public LoggingSettings CreateLoggingSettings(LogLevel minimumLevel, bool logToConsole, bool logToFile, bool logToHttp)
    {
        return new LoggingSettings
        {
            MinimumLevel = minimumLevel,
            LogToConsole = logToConsole,
            LogToFile = logToFile,
            LogToHttp = logToHttp
        };
    }

    /// <summary>
    /// The provider may be null here, unlike in CreateLicensingInfo, and both keys are stored
    /// exactly as passed.
    /// </summary>
    public LicensingQuery CreateLicensingQuery(LicenseProvider? licenseProvider, string licenseMasterKey, string licenseSecondaryKey)
    {
        return new LicensingQuery
        {
            LicenseProvider = licenseProvider,
            LicenseMasterKey = licenseMasterKey,
            LicenseSecondaryKey = licenseSecondaryKey,
            AdditionalData = new Dictionary<string, object>()
        };
    }
    
    public LicensingInfo CreateLicensingInfo(LicenseProvider licenseProvider, LicensingStatus licensingStatus)
    {
        return new LicensingInfo
        {
            LicenseProvider = licenseProvider,
            LicensingStatus = licensingStatus,
            AdditionalData = new Dictionary<string, object>()
        };
    }
}
