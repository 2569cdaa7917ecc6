/*
 * Declares the configuration service, which reads, creates or updates and deletes configuration
 * objects by type, and reads or saves the global configuration, including a default form. Each
 * call is asynchronous and wraps its result in a service response.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Service
{
    public interface IConfigurationService
        : IService<IConfigurationContext>
    {
        Task<IServiceResponse<TConfiguration>> GetConfigurationAsync<TConfiguration>(IServiceRequest request)
            where TConfiguration : ConfigurationObject;

        Task<IServiceResponse<bool>> CreateOrUpdateConfigurationAsync<TConfiguration>(IServiceRequest<TConfiguration> request)
            where TConfiguration : ConfigurationObject;

        Task<IServiceResponse<IGlobalConfiguration>> GetDefaultGlobalConfigurationAsync(IServiceRequest request);

        Task<IServiceResponse<IGlobalConfiguration>> GetGlobalConfigurationAsync(IServiceRequest request);

        /// <summary>
        /// allowActiveInstallationReset defaults to false, so a caller must pass true to permit
        /// that reset.
        /// </summary>
        Task<IServiceResponse<bool>> CreateOrUpdateGlobalConfigurationAsync(IServiceRequest<IGlobalConfiguration> request, bool allowActiveInstallationReset = false);

        /// <summary>
        /// Unlike the get and save methods, delete puts no ConfigurationObject constraint on
        /// TConfiguration.
        /// </summary>
        Task<IServiceResponse<bool>> DeleteConfigurationAsync<TConfiguration>(IServiceRequest<TConfiguration> request);
    }
}
