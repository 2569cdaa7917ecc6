/*
 * Finds license files in the workspace, reads their keys, and asks the license API client for each
 * license's status. SetLicenseOwnerDetailsAsync first looks in the runtime LicensingStatus cache
 * held by the common context. When the cached entry is older than 24 hours, it runs the file
 * discovery again, which calls GetLicensingStatusAsync. Each method writes into the caller's
 * request.Data, so later steps see the provider and keys filled in by earlier ones. Every public
 * method runs its body inside TryServiceResponseAsync.
 */
using Autofac;

using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Service;

using System.Text.Json;

namespace Sytetor.Backup.Desktop.Integration.Service;

public class ExternalLicenseService : ServiceBase<IIntegrationContext>, IExternalLicenseService
{
    /// <summary>
    /// Supplies the message factory for new LicensingInfo objects and the runtime LicensingStatus
    /// cache.
    /// </summary>
    private readonly ICommonContext _commonContext;
    private readonly ILogoLicenseApiClient _logoLicenseApiClient;

    public ExternalLicenseService(ILifetimeScope lifetimeScope, ICommonContext commonContext, ILogoLicenseApiClient logoLicenseApiClient) : base(lifetimeScope)
    {
        _commonContext = commonContext;
        _logoLicenseApiClient = logoLicenseApiClient;
    }

    public Task<IServiceResponse<IEnumerable<LicensingInfo>>> GetAvailableLicensingDataAsync(IServiceRequest<LicensingQuery> request)
    {
        return TryServiceResponseAsync(async () =>
        {
            var foundExternalLicenseDataList = new List<LicensingInfo>();

            // A null provider means any provider. Otherwise the bitwise test passes whenever the
            // Logo bit is set, even if other flags are set too.
            if (!request.Data.LicenseProvider.HasValue || (request.Data.LicenseProvider & LicenseProvider.Logo) > 0)
            {
                // Only one file location is checked, so a missing file gives an empty list.
                var filePath = Path.Join(Context.Runtime.WorkspacePath, @"Data\External\logo.lic");

                if (File.Exists(filePath))
                {
                    // Starts as NoLicense, but the object returned by the status call replaces it.
                    var licensingInfo = _commonContext.MessageFactory.CreateLicensingInfo(LicenseProvider.Logo, LicensingStatus.NoLicense);
                    var licenseFileContentLines = await File.ReadAllLinesAsync(filePath);
                    // Keeps the text after the first colon, so "LicenseMainKey:ABC" gives "ABC".
                    // If no line matches, null is stored.
                    licensingInfo.AdditionalData.Add("LicenseMasterKey", licenseFileContentLines.FirstOrDefault(line => line.StartsWith("LicenseMainKey"))?.Split(':')[1]);
                    licensingInfo.AdditionalData.Add("LicenseSecondaryKey", licenseFileContentLines.FirstOrDefault(line => line.StartsWith("LicenseComputerKey"))?.Split(':')[1]);

                    // Overwrites the caller's query so the status call sees the Logo provider and
                    // the keys read from the file.
                    request.Data.LicenseProvider = licensingInfo.LicenseProvider;
                    request.Data.LicenseMasterKey = licensingInfo.AdditionalData["LicenseMasterKey"] as string;
                    request.Data.LicenseSecondaryKey = licensingInfo.AdditionalData["LicenseSecondaryKey"] as string;
                    
                    // The list gets whatever Data the status response carries, not the info built
                    // from the file.
                    var externalLicensingInfoResponse = await GetLicensingStatusAsync(request);
                    licensingInfo = externalLicensingInfoResponse.Data;
                    foundExternalLicenseDataList.Add(licensingInfo);
                }
            }

            return foundExternalLicenseDataList.AsEnumerable();
        });
    }

    public async Task<IServiceResponse<LicensingInfo>> GetLicensingStatusAsync(IServiceRequest<LicensingQuery> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            LicensingInfo licensingInfo;

            // Logo is the only supported provider. Any other value, null included, throws inside
            // the wrapper.
            if (request.Data.LicenseProvider == LicenseProvider.Logo)
            {
                licensingInfo = await _logoLicenseApiClient.GetLicensingStatusAsync(request.Data);
            }
            else
            {
                throw new ArgumentOutOfRangeException();
            }

            // This local timestamp is what the 24-hour staleness check in
            // SetLicenseOwnerDetailsAsync compares against.
            licensingInfo.StatusDate = DateTime.Now;

            return licensingInfo;
        });
    }

    public async Task<IServiceResponse<LicensingInfo>> SetLicenseOwnerDetailsAsync(IServiceRequest<LicensingQuery> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var licensingStatusList = _commonContext.Runtime.LicensingStatus;
            var licensingInfo = licensingStatusList.FirstOrDefault(licensingInfo => licensingInfo.LicenseProvider == request.Data.LicenseProvider);

            // A null entry makes the lifted comparison false, so no refresh runs and the null
            // check below throws. An entry stamped 25 hours ago is refreshed; one stamped 23 hours
            // ago is used as is.
            if (licensingInfo?.StatusDate < DateTime.Now - TimeSpan.FromHours(24))
            {
                // Discovery reads the file again and overwrites request.Data's provider and keys
                // before the status call.
                var availableLicensingData = (await GetAvailableLicensingDataAsync(request)).Data;
                var updatedLicensingInfo = availableLicensingData.FirstOrDefault(licensingInfo => licensingInfo.LicenseProvider == request.Data.LicenseProvider);
                // The stale entry leaves the cache, and the refreshed info is used only for this
                // call.
                _commonContext.Runtime.LicensingStatus.Remove(licensingInfo);
                licensingInfo = updatedLicensingInfo;
            }

            // Owner details can be sent only for a license whose status is
            // HasActivationRequiredLicense.
            if (licensingInfo is null || licensingInfo.LicensingStatus != LicensingStatus.HasActivationRequiredLicense)
            {
                throw new Exception($"No activation waiting {request.Data.LicenseProvider} license found!");
            }

            // The Token stored with the licensing info is passed on in the query so the API client
            // can use it.
            request.Data.AdditionalData.Add("Token", licensingInfo.AdditionalData["Token"]);

            if (request.Data.LicenseProvider == LicenseProvider.Logo)
            {
                return await _logoLicenseApiClient.SetLicenseOwnerDetailsAsync(request.Data);
            }
            else
            {
                throw new ArgumentOutOfRangeException();
            }
        });
    }
}
