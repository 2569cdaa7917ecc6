/*
 * Queries and advances licensing through the organization API under the license-validation base
 * address. Both methods follow the same path. The LicensingQuery is mapped to a request contract
 * and posted as the request body to a relative path under "organization/v1". The
 * LogoLicenseVerificationResult that comes back is mapped to LicensingInfo. The two methods differ
 * only in the request contract and the path.
 */
using System.Threading.Tasks;
using Autofac;
using AutoMapper;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Model;

namespace Sytetor.Backup.Desktop.Communication.ApiClients
{
    public class LogoLicenseApiClient : ApiClientBase, ILogoLicenseApiClient
    {
        public LogoLicenseApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient) : base(lifetimeScope, apiClient, config => config.VersionApiServiceUri)
        {
            apiClient.BaseAddress = Constants.LicenseValidationBaseAddress;
            apiClient.ServiceUri = "organization/v1";
        }

        public async Task<LicensingInfo> GetLicensingStatusAsync(LicensingQuery licensingQuery)
        {
            // Despite its name, the mapped object is sent as the request body, while the query
            // string stays empty.
            var queryParameters = Context.Mapper.Map<LogoLicenseVerificationRequest>(licensingQuery);

            var response = await ApiClient.PostAsync<LogoLicenseVerificationResult, LogoLicenseVerificationRequest>("setup", queryParameters: _emptyQueryParametersCollection, requestBody: queryParameters, ct: _cancellationTokenSource.Token, configurator: options =>
            {
                // Both calls set the same two options, AllowDataFromFailedResponses and
                // UseDataWrapper, to false.
                options.AllowDataFromFailedResponses = false;
                options.UseDataWrapper = false;
            });

            var result = Context.Mapper.Map<LicensingInfo>(response);

            return result;
        }

        public async Task<LicensingInfo> SetLicenseOwnerDetailsAsync(LicensingQuery licensingDetails)
        {
            var queryParameters = Context.Mapper.Map<LogoLicenseActivationRequest>(licensingDetails);
            
            // This call uses the same response contract as the setup call, so one LicensingInfo
            // mapping covers both steps.
            var response = await ApiClient.PostAsync<LogoLicenseVerificationResult, LogoLicenseActivationRequest>("advance-the-process", queryParameters: _emptyQueryParametersCollection, requestBody: queryParameters, ct: _cancellationTokenSource.Token, configurator: options =>
            {
                options.AllowDataFromFailedResponses = false;
                options.UseDataWrapper = false;
            });
            
            var result = Context.Mapper.Map<LicensingInfo>(response);

            return result;
        }
    }
}
