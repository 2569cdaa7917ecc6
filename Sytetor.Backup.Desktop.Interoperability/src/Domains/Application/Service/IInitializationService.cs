/*
 * Declares the initialization service, which works against an application manager context.
 * InitializeAsync receives the InitializationContext as its payload. Each Ensure method covers one
 * prerequisite: workspace, local database, installation, cloud access, authentication,
 * configuration, runtime or modules. Each reports its outcome as a boolean service response.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;

public interface IInitializationService : IService<IApplicationManagerContext>
{
  Task<IServiceResponse<bool>> InitializeAsync(IServiceRequest<InitializationContext> request);
  /// <summary>
  /// The Ensure methods take requests with no typed payload, so any input must come from the
  /// request or the service context.
  /// </summary>
  Task<IServiceResponse<bool>> EnsureWorkspaceAsync(IServiceRequest request);
  Task<IServiceResponse<bool>> EnsureLocalDatabaseAsync(IServiceRequest request);
  Task<IServiceResponse<bool>> EnsureInstallationAsync(IServiceRequest request);
  Task<IServiceResponse<bool>> EnsureCloudServiceAccessAsync(IServiceRequest request);
  Task<IServiceResponse<bool>> EnsureAuthenticationAsync(IServiceRequest request);
  Task<IServiceResponse<bool>> EnsureConfigurationAsync(IServiceRequest request);
  Task<IServiceResponse<bool>> EnsureRuntimeAsync(IServiceRequest request);
  Task<IServiceResponse<bool>> EnsureModulesAsync(IServiceRequest request);
}
