/*
 * Declares the application's runtime operations. They cover start and stop, sign-in and password
 * recovery, installation activation and cloud synchronization, and reading and changing the
 * application status. They also cover feature and policy queries, notifications, license data,
 * user interface locking, the update path and cloud token, dashboard data, and known user
 * profiles. Every method returns a Task of IServiceResponse. Calls that need input receive it
 * through IServiceRequest<T>.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Notification;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;

public interface IRuntimeService : IService<IApplicationManagerContext>
{
  Task<IServiceResponse<bool>> StartApplicationAsync(IServiceRequest request);
  Task<IServiceResponse<bool>> StopApplicationAsync(IServiceRequest<ApplicationStopRequest> request);
  Task<IServiceResponse<LoginResult>> AuthenticateAsync(IServiceRequest<LoginInfo> request);
  /// <summary>
  /// This method returns a Task despite lacking the Async suffix, so it must be awaited like the
  /// others.
  /// </summary>
  Task<IServiceResponse<bool>> ForgotPassword(IServiceRequest<LoginInfo> request);
  Task<IServiceResponse<bool>> ActivateInstallationAsync(IServiceRequest<DataAccess.Model.Installation> request);
  Task<IServiceResponse<bool>> SynchronizeApplicationWithCloudAsync(IServiceRequest request);
  Task<IServiceResponse<ApplicationStatus>> GetApplicationStatusAsync(IServiceRequest request);
  /// <summary>
  /// The payload is a nullable ApplicationStatus, so a request may carry no target status.
  /// </summary>
  Task<IServiceResponse<bool>> ChangeApplicationStatusAsync(IServiceRequest<ApplicationStatus?> request);
  Task<IServiceResponse<IFeatureList>> GetAccountFeaturesAsync(IServiceRequest request);
  Task<IServiceResponse<IAccountPolicy>> GetAccountPolicyAsync(IServiceRequest request);
  Task<IServiceResponse<IClientPolicy>> GetClientPolicyAsync(IServiceRequest request);
  Task<IServiceResponse<IEnumerable<Notification>>> GetApplicationNotificationsAsync(IServiceRequest request);
  Task<IServiceResponse<bool>> DeleteApplicationNotificationAsync(IServiceRequest<Guid> request);
  Task<IServiceResponse<bool>> UpdateClientPolicyAsync(IServiceRequest<IClientPolicy> request);
  Task<IServiceResponse<License>> GetLicenseInformationAsync(IServiceRequest request);
  Task<IServiceResponse<bool>> LockUserInterfaceAsync(IServiceRequest request);
  Task<IServiceResponse<bool>> UnlockUserInterfaceAsync(IServiceRequest<string> request);
  Task<IServiceResponse<string>> GetAppUpdatePathAsync(IServiceRequest request);
  Task<IServiceResponse<string>> GetCloudServiceTokenAsync(IServiceRequest request);
  Task<IServiceResponse<DashboardData>> GetDashboardDataAsync(IServiceRequest request);
  Task<IServiceResponse<KnownUserProfile>> CreateOrUpdateKnownUserProfileAsync(IServiceRequest<KnownUserProfile> request);
  Task<IServiceResponse<IEnumerable<KnownUserProfile>>> GetKnownUserProfilesAsync(IServiceRequest serviceRequest);
  /// <summary>
  /// Profiles are deleted by a long key, while create-or-update takes a whole KnownUserProfile and
  /// returns one.
  /// </summary>
  Task<IServiceResponse<bool>> DeleteKnownUserProfileAsync(IServiceRequest<long> request);
}
