/*
 * Declares a licensing service in which each call takes a LicensingQuery request. One call returns
 * every available LicensingInfo, another returns the current licensing status, and a third returns
 * the info after the owner details are set. Each result is wrapped in an IServiceResponse.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Context;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Service;

public interface IExternalLicenseService : IService<IIntegrationContext>, IDisposable
{
    Task<IServiceResponse<IEnumerable<LicensingInfo>>> GetAvailableLicensingDataAsync(IServiceRequest<LicensingQuery> request);
    Task<IServiceResponse<LicensingInfo>> GetLicensingStatusAsync(IServiceRequest<LicensingQuery> request);
    Task<IServiceResponse<LicensingInfo>> SetLicenseOwnerDetailsAsync(IServiceRequest<LicensingQuery> request);
}
