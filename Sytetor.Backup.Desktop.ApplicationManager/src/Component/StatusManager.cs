/*
 * Keeps the shared runtime context's status picture current: cloud service reachability,
 * authentication, license, installation, quota, local disk space and file synchronization. Each
 * refresh stores its result on the context and, when the value differs from the previous one and
 * ShouldPublishEvents allows, publishes a change event. RefreshStatusAsync runs the refreshes in a
 * fixed order, because later steps read flags that earlier ones write; for example, license and
 * installation checks read the authentication and cloud status. SetApplicationStatusAsync drives
 * application status transitions through module activation and upload recovery, and
 * SendHeartBeatAsync reports to the backend. A semaphore keeps full refreshes from overlapping,
 * and a counter throttles cloud status checks across cycles.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.HeartBeat;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Organization;

namespace Sytetor.Backup.Desktop.ApplicationManager.Component
{
    public class StatusManager : ComponentBase<IApplicationManagerContext>, IStatusManager
    {
        private readonly ICommunicationService _communicationService;
        private readonly IFileUploadService _fileUploadService;
        private readonly IFolderBackupService _folderBackupService;

        /// <summary>
        /// Resolved lazily from the service scope on the first deep installation refresh, then
        /// reused.
        /// </summary>
        private IInstallationService _installationService;
        /// <summary>
        /// Filled by TryResolve on first use and then reused, so resolution is attempted again only
        /// while it stays null.
        /// </summary>
        private IConfigurationManager _configurationManager;
        private readonly IModuleManager _moduleManager;
        private readonly Interoperability.Base.Encapsulation.Service.IServiceRequest _serviceRequest;
        /// <summary>
        /// Created once from the root of the workspace path seen on the first resource refresh; a
        /// later change of WorkspacePath does not move it to another drive.
        /// </summary>
        private System.IO.DriveInfo _driveInfo;
        /// <summary>
        /// Starts five minutes in the past, so the five-minute check in
        /// RefreshInstallationStatusAsync passes as soon as any time has elapsed, allowing the
        /// first token recovery attempt right away.
        /// </summary>
        private DateTime _tokenRecoveryAttemptedAt = DateTime.Now.AddMinutes(-5);
        private readonly IHeartBeatApiClient _heartBeatApiClient;
        private readonly IInstallationApiClient _installationApiClient;
        private readonly IOrganizationApiClient _organizationApiClient;
        public IEnumerable<ApplicationStatus> ServiceMaintenanceApplicationStatus { get; } = new[] { ApplicationStatus.StoppedDueServiceMaintenance };

        /// <summary>
        /// Capacity one and always taken with Wait(0), so a second concurrent refresh returns at
        /// once instead of queueing.
        /// </summary>
        private readonly SemaphoreSlim _refreshStatusSemaphore = new(1, 1);

        /// <summary>
        /// Plain flag guarding SetApplicationStatusAsync; a second request is declined while it is
        /// set rather than waiting.
        /// </summary>
        public bool StatusUpdateInProgress { get; private set; }

        /// <summary>
        /// Counts skipped non-deep cloud status checks. With application status above 1: call one
        /// skips (0→1), call two skips (1→2), call three reaches the cloud and resets to 0, so
        /// every third call checks.
        /// </summary>
        private short _statusRefreshCycleIgnoranceCloudService = 0;
        private short _statusRefreshCycleIgnoranceQuota = 0;

        public StatusManager(ICommunicationService communicationService,
                             IFileUploadService fileUploadService,
                             IFolderBackupService folderBackupService,
                             Autofac.ILifetimeScope lifetimeScope,
                             IModuleManager moduleManager,
                             IHeartBeatApiClient heartBeatApiClient,
                             IInstallationApiClient installationApiClient,
                             IOrganizationApiClient organizationApiClient) : base(lifetimeScope)
        {
            _communicationService = communicationService;
            _moduleManager = moduleManager;
            _folderBackupService = folderBackupService;
            _fileUploadService = fileUploadService;
            _heartBeatApiClient = heartBeatApiClient;
            _installationApiClient = installationApiClient;
            // One request object is built here and reused for the cloud status, installation and
            // upload-list calls; this needs Context to be available once the base constructor has
            // run.
            _serviceRequest = Context.MessageFactory.CreateServiceRequest(this);
            _organizationApiClient = organizationApiClient;
        }

        public async Task<bool> RefreshStatusAsync(bool deepRefresh)
        {
            // Wait(0) never blocks; false tells the caller that no refresh happened on this call.
            if (!_refreshStatusSemaphore.Wait(0))
            {
                Logger.LogDebug("RefreshStatusAsync skipped — another refresh is already in progress.");
                return false;
            }

            try
            {
                // Retries the cloud configuration only in Running and only when the last
                // caller-requested deep refresh is older than the interval. Because that date
                // changes only when deepRefresh is true, this retry repeats on every cycle until
                // such a call happens.
                if (Context.Runtime.Application.Status == ApplicationStatus.Running &&
                    Context.Runtime.Application.StatusDeepRefreshDate < DateTime.Now - Context.Configuration.GlobalPolicy.ApplicationStatusDeepRefreshInterval)
                {
                    // TryResolve stores into the field, so later cycles skip resolution; if
                    // nothing is registered, the retry is silently skipped.
                    if (_configurationManager != null || Context.Services.ServiceScope.TryResolve(out _configurationManager))
                    {
                        try
                        {
                            await _configurationManager.RefreshConfigurationAsync();
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(ex, "Periodic cloud-configuration retry failed; will retry next cycle.");
                        }
                    }
                }

                // True when the stored license is older than the interval, e.g. an interval of 1 h
                // with LastRefreshDate 90 min ago, which forces the license and quota refreshes to
                // go deep even when the caller passed false.
                var licenseDeepRefresh = Context.Configuration.ServiceLicense.LastRefreshDate < DateTime.Now - Context.Configuration.GlobalPolicy.ApplicationStatusDeepRefreshInterval;
                // Must run first: it also refreshes CloudServiceStatus, and the license,
                // installation and token logic below all read the authentication and cloud flags
                // it writes.
                await RefreshAuthenticationStatusAsync();
                await RefreshLicenseStatusAsync(deepRefresh || licenseDeepRefresh);
                // Deep installation refresh is also forced whenever the numeric value of the
                // application status is 5 or less.
                await RefreshInstallationStatusAsync(deepRefresh || (int)Context.Runtime.Application.Status <= 5);
                // Reads RemainingQuota and BackupsAllowed from the license just stored by
                // RefreshLicenseStatusAsync, so it has to follow it.
                await RefreshQuotaStatusAsync(deepRefresh || licenseDeepRefresh);
                await RefreshResourceStatusAsync();
                await RefreshSynchronizationStatusAsync();

                // An exception from any step above propagates past this point, so neither
                // timestamp moves on a failed pass.
                Context.Runtime.Application.StatusRefreshDate = DateTime.Now;
                Context.Runtime.Application.StatusDeepRefreshDate = deepRefresh ? DateTime.Now : Context.Runtime.Application.StatusDeepRefreshDate;
                return true;
            }
            finally
            {
                // Released in finally so that a throwing step does not leave every later refresh
                // skipped.
                _refreshStatusSemaphore.Release();
            }
        }

        public async Task<bool> RefreshCloudServiceStatusAsync(bool deepRefresh = true)
        {
            // A deep request, or two skips already counted, forces a real check and restarts the
            // count.
            if (deepRefresh || _statusRefreshCycleIgnoranceCloudService >= 2)
            {
                _statusRefreshCycleIgnoranceCloudService = 0;
            }
            else if ((int)Context.Runtime.Application.Status > 1)
            {
                // When application status is 1 or lower, this branch is never taken and every call
                // reaches the cloud; otherwise the call skips and returns true without touching
                // CloudServiceStatus.
                return ++_statusRefreshCycleIgnoranceCloudService != 0;
            }

            var getCloudServiceStatusResponse = await _communicationService.GetCloudServiceStatusAsync(_serviceRequest);
            getCloudServiceStatusResponse.ThrowIfFailed("Unable to check cloud service status!");

            var oldStatus = Context.Runtime.CloudServiceStatus;
            var newStatus = getCloudServiceStatusResponse.Data;
            // Stored before publishing, so event handlers that read the context already see the
            // new value.
            Context.Runtime.CloudServiceStatus = newStatus;

            if (oldStatus != newStatus && ShouldPublishEvents())
            {
                var cloudServiceStatusChangedEvent = Context.EventFactory.CreateCloudServiceStatusChangedEvent(this, oldStatus, newStatus);
                await Context.Publisher.PublishAsync(cloudServiceStatusChangedEvent, cloudServiceStatusChangedEvent.Topic);
            }

            return true;
        }

        public async Task<bool> RefreshAuthenticationStatusAsync()
        {
            // Passes false, so the cloud call here is subject to the skip counter.
            await RefreshCloudServiceStatusAsync(false);

            var oldStatus = Context.Runtime.AuthenticationStatus;
            // Authenticated depends only on a non-whitespace access token being present; the token
            // itself is not checked here.
            var newStatus = !string.IsNullOrWhiteSpace(Context.Runtime.CloudServiceToken) && true ? CloudServiceAuthenticationStatus.Authenticated : CloudServiceAuthenticationStatus.NotAuthenticated;
            Context.Runtime.AuthenticationStatus = newStatus;

            if (oldStatus != newStatus && ShouldPublishEvents())
            {
                var authenticationStatusChangedEvent = Context.EventFactory.CreateAuthenticationStatusChangedEvent(this, oldStatus, newStatus);
                await Context.Publisher.PublishAsync(authenticationStatusChangedEvent, authenticationStatusChangedEvent.Topic);
            }

            return true;
        }

        public async Task<bool> RefreshLicenseStatusAsync(bool deepRefresh = true)
        {
            // Only Offline blocks here; any other cloud status passes, but the cloud read below
            // additionally requires Online, so other states fall back to the stored license.
            if (Context.Runtime.AuthenticationStatus == CloudServiceAuthenticationStatus.NotAuthenticated ||
                Context.Runtime.CloudServiceStatus == CloudServiceStatus.Offline)
            {
                return false;
            }

            // Without a configuration manager, nothing changes and the method still returns true.
            if (_configurationManager != null || Context.Services.ServiceScope.TryResolve(out _configurationManager))
            {
                var currentStatus = Context.Configuration.ServiceLicense;
                License updatedLicense = null;
                if (deepRefresh && Context.Runtime.CloudServiceStatus == CloudServiceStatus.Online)
                {
                    try
                    {
                        // Errors are logged and swallowed, leaving updatedLicense null so the
                        // stored license stays in effect.
                        updatedLicense = await _configurationManager.ReadCloudConfigurationPartAsync<License>(ConfigurationCategory.ServiceLicense, Context.Configuration.ServiceLicense.UpdateDate);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "License retrieval failed!");
                    }
                }

                // With no new license, newStatus is the same object as currentStatus, so every
                // comparison below matches and no event is raised.
                var newStatus = updatedLicense ?? Context.Configuration.ServiceLicense;

                var licensesAreEqual = true;
                // The license lists differ when their counts differ or a current CloudId is
                // missing from the new list, e.g. current [A, B] versus new [A]; they also differ
                // when any new license's Status differs from the current one with the same
                // CloudId.
                if (currentStatus.BucketStatus != newStatus.BucketStatus ||
                    currentStatus.BucketExpireDate != newStatus.BucketExpireDate ||
                    currentStatus.Features?.File.Enabled != newStatus.Features?.File.Enabled ||
                    currentStatus.Features?.Pst.Enabled != newStatus.Features?.Pst.Enabled ||
                    currentStatus.Features?.Sql.Enabled != newStatus.Features?.Sql.Enabled ||
                    currentStatus.Licenses.All(current => (newStatus.Licenses.Any(@new => @new.CloudId == current.CloudId) && currentStatus.Licenses.Count() == newStatus.Licenses.Count())) == false ||
                    newStatus.Licenses.Any(license => license.Status != currentStatus?.Licenses.FirstOrDefault(currentLicense => currentLicense.CloudId == license.CloudId)?.Status))
                {
                    licensesAreEqual = false;
                }

                // Recomputed on every call, deep or not: a valid license needs both HasLicense and
                // an Active bucket.
                Context.Runtime.HasValidLicense = newStatus.HasLicense && newStatus.BucketStatus == BucketStatus.Active;
                Context.Configuration.ServiceLicense = newStatus;

                if (!licensesAreEqual && ShouldPublishEvents())
                {
                    var licenseStatusChangedEvent = Context.EventFactory.CreateLicenseStatusChangedEvent(this, currentStatus, newStatus);
                    await Context.Publisher.PublishAsync(licenseStatusChangedEvent, licenseStatusChangedEvent.Topic);
                }
            }

            return true;
        }

        public async Task<bool> RefreshInstallationStatusAsync(bool deepRefresh = true)
        {
            var currentStatus = Context.Runtime.InstallationStatus;
            // Without a deep refresh nothing is queried, newStatus stays equal to currentStatus,
            // and no event fires.
            var newStatus = Context.Runtime.InstallationStatus;

            if (deepRefresh)
            {
                // Uses Resolve rather than TryResolve, so a missing registration throws instead of
                // being skipped.
                _installationService ??= Context.Services.ServiceScope.Resolve<IInstallationService>();
                var getActiveInstallationResponse = await _installationService.GetActiveInstallationAsync(_serviceRequest);
                getActiveInstallationResponse.ThrowIfFailed("Unable to check installation status!");

                // Recovery runs only when the installation has a user, the access token is empty,
                // a refresh token exists and the last attempt is over five minutes old: a failed
                // attempt at 10:00 blocks 10:03 and allows 10:06.
                if (!string.IsNullOrEmpty(getActiveInstallationResponse.Data?.User) && string.IsNullOrEmpty(Context.Runtime.CloudServiceToken) && !string.IsNullOrEmpty(Context.Runtime.CloudServiceRefreshToken) && _tokenRecoveryAttemptedAt < DateTime.Now.AddMinutes(-5))
                {
                    try
                    {
                        Logger.LogWarning("Attempting to recover the token..");
                        (await _communicationService.LoginToCloudServiceByRefreshTokenAsync(Context.MessageFactory.CreateServiceRequest(this, Context.Runtime.CloudServiceRefreshToken))).ThrowIfFailedOrNull("Unable to recover the token!");
                        Logger.LogWarning("The token has been recovered.");
                        // After a successful recovery the unauthorized-call log is reset, and
                        // authentication is re-derived so the authenticated-only calls below can
                        // run.
                        Context.Runtime.UnauthorizedBackendCalls.Clear();
                        await RefreshAuthenticationStatusAsync();
                    }
                    catch (Exception ex) { Logger.LogWarning(ex.Message); }
                    // Stamped whether recovery succeeded or failed, so a failure also waits five
                    // minutes before the next try.
                    _tokenRecoveryAttemptedAt = DateTime.Now;
                }

                // Updated only when the installation Id changes; the same Id leaves
                // ActiveInstallation untouched.
                if (getActiveInstallationResponse.Data != null && getActiveInstallationResponse.Data.Id != Context.Runtime.ActiveInstallation?.Id)
                {
                    Context.Runtime.ActiveInstallation = getActiveInstallationResponse.Data;
                    Context.Runtime.CurrentAccountUser = getActiveInstallationResponse.Data.User;
                }

                CurrentUserInfo response;
                if (Context.Runtime.AuthenticationStatus == CloudServiceAuthenticationStatus.Authenticated)
                {
                    response = await _organizationApiClient.GetCurrentUserAsync();
                }
                else
                {
                    response = null;
                }

                if (Context.Runtime.CurrentAccountUser != response?.Email)
                {
                    Context.Runtime.CurrentAccountUser = response?.Email;
                }

                if (Context.Runtime.AuthenticationStatus == CloudServiceAuthenticationStatus.Authenticated)
                {
                    try
                    {
                        var myOrgs = await _organizationApiClient.GetMyOrganizationsAsync();
                        // Prefers an organization of type "client" and falls back to "enduser"; if
                        // neither exists, UserInfo keeps its previous value.
                        var org = myOrgs?.FirstOrDefault(o => o.Type?.Name == "client") ?? myOrgs?.FirstOrDefault(o => o.Type?.Name == "enduser");
                        if (org != null)
                        {
                            Context.Runtime.UserInfo = new UserInfo
                            {
                                AgentUserMail = org.Profile?.Email,
                                FullName = org.Profile?.Staff,
                                Title = org.Name,
                                TaxNumber = org.Profile?.TaxNo
                            };
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning(ex, "Failed to retrieve organization info for UserInfo.");
                    }
                }

                // A response without data maps to NoInstallation.
                newStatus = getActiveInstallationResponse.Data?.InstallationStatus ?? InstallationStatus.NoInstallation;
                // The latest product version is fetched only for an Ok installation while
                // authenticated and Online.
                if (newStatus == InstallationStatus.Ok &&
                    Context.Runtime.AuthenticationStatus == CloudServiceAuthenticationStatus.Authenticated &&
                    Context.Runtime.CloudServiceStatus == CloudServiceStatus.Online)
                {
                    try
                    {
                        Context.Runtime.LatestProductVersion = await _installationApiClient.GetLatestProductVersionAsync();
                    }
                    catch (Exception e)
                    {
                        // The token is cleared only for a cloud-origin ActivityException of type
                        // 401 while a token is present and the oldest logged unauthorized call is
                        // over four hours old: oldest at 08:00 clears at 12:30 but not at 11:00.
                        // Every other exception is swallowed.
                        if (!string.IsNullOrWhiteSpace(Context.Runtime.CloudServiceToken) && ((e as Interoperability.Base.ExceptionHandling.ActivityException)?.Origin == Interoperability.Base.Audit.ActivityOrigin.Cloud && (int)(e as Interoperability.Base.ExceptionHandling.ActivityException)?.Type == 401) && Context.Runtime.UnauthorizedBackendCalls.Any() && Context.Runtime.UnauthorizedBackendCalls.Keys.OrderBy(keySelector: key => key).FirstOrDefault() < DateTime.Now.AddHours(-4))
                        {
                            await _communicationService.ClearTokenAsync(Context.MessageFactory.CreateServiceRequest(this, "Installed version inquiry ended up an unauthorized access exception! Re-login suggested as the token needs to be refreshed!"));
                            Context.Runtime.UnauthorizedBackendCalls.Clear();
                            await RefreshAuthenticationStatusAsync();
                        }
                    }
                }
            }

            // Written even on a non-deep call, where it equals the previous value.
            Context.Runtime.InstallationStatus = newStatus;
            if (currentStatus != newStatus && ShouldPublishEvents())
            {
                var installationStatusChangedEvent = Context.EventFactory.CreateInstallationStatusChangedEvent(this, currentStatus, newStatus);
                await Context.Publisher.PublishAsync(installationStatusChangedEvent, installationStatusChangedEvent.Topic);
            }

            return true;
        }

        public async Task<bool> RefreshQuotaStatusAsync(bool deepRefresh = true)
        {
            // Without configuration, quota is forced to Ok and no event is published.
            if (Context?.Configuration == null)
            {
                Logger.LogDebug("Skipping the quota status check. The configuration data(this.Context.Configuration) is null.");
                Context.Runtime.QuotaStatus = CloudServiceQuotaStatus.Ok;
                return true;
            }

            // A non-deep call leaves the stored QuotaStatus as it was.
            if (!deepRefresh)
            {
                return true;
            }

            var remaining_quota_left = Context?.Configuration?.ServiceLicense?.RemainingQuota ?? 0;

            var oldStatus = Context.Runtime.QuotaStatus;
            // NoQuota wins whenever BackupsAllowed is false or missing, including when there is no
            // license; otherwise remaining quota strictly below the notification limit gives
            // LowOnQuota, e.g. limit 100 with 99 left is Low and 100 left is Ok.
            var newStatus =
                Context?.Configuration?.ServiceLicense?.BackupsAllowed != true ? CloudServiceQuotaStatus.NoQuota :
                remaining_quota_left < Context.Configuration.SystemSettings.remaining_quota_limit_for_notification ? CloudServiceQuotaStatus.LowOnQuota :
                CloudServiceQuotaStatus.Ok;

            Context.Runtime.QuotaStatus = newStatus;

            if (oldStatus != newStatus && ShouldPublishEvents())
            {
                var cloudServiceQuotaStatusChangedEvent = Context.EventFactory.CreateCloudServiceQuotaStatusChangedEvent(this, oldStatus, newStatus);
                await Context.Publisher.PublishAsync(cloudServiceQuotaStatusChangedEvent, cloudServiceQuotaStatusChangedEvent.Topic);
            }

            return true;
        }

        public async Task<bool> RefreshResourceStatusAsync()
        {
            // Falls back to IRuntimeInfo.WorkspacePathS when the configured path yields null from
            // ToValidLocalPathOrNull.
            var workspacePath = Context.Configuration.GlobalPolicy.WorkspacePath.ToValidLocalPathOrNull() ?? IRuntimeInfo.WorkspacePathS;
            _driveInfo ??= new System.IO.DriveInfo(new System.IO.DirectoryInfo(workspacePath).Root.FullName);

            var oldStatus = Context.Runtime.ResourcesStatus;
            // Starts with no flags set, so a status that drops back above the limit clears
            // NoEnoughFreeSpaceOnDisk. The comparison is strict.
            var newStatus = default(LocalResourcesStatus);

            // Example: a limit of 1 GB with 500 MB free sets the flag; the next pass with 2 GB
            // free clears it.
            if (_driveInfo.AvailableFreeSpace < Context.Configuration.SystemSettings.storage_exceed_limit)
            {
                newStatus |= LocalResourcesStatus.NoEnoughFreeSpaceOnDisk;
            }

            Context.Runtime.ResourcesStatus = newStatus;
            if (oldStatus != newStatus && ShouldPublishEvents())
            {
                var localResourcesStatusChangedEvent = Context.EventFactory.CreateLocalResourcesStatusChangedEvent(this, oldStatus, newStatus);
                await Context.Publisher.PublishAsync(localResourcesStatusChangedEvent, localResourcesStatusChangedEvent.Topic);
            }

            return true;
        }

        public async Task<bool> RefreshSynchronizationStatusAsync()
        {
            // The upload list is queried only while this component is Running. An active
            // reinstall installation always counts as syncing.
            Context.Runtime.HasActiveFileSynchronization =
                _folderBackupService.HasOngoingSync ||
                (Status == ComponentStatus.Running && (await _fileUploadService.GetSynchronizationListAsync()).Data.Any(item => item.Progress < 1.0)) == true ||
                Context.Runtime.ActiveInstallation is { InstallationStatus: InstallationStatus.Ok, InstallationType: InstallationType.Reinstall };

            return true;
        }

        public async Task<bool> SetApplicationStatusAsync(ApplicationStatusChangeRequest request)
        {
            // Without a configuration manager, the status is left unchanged and true is returned.
            if (_configurationManager != null || Context.Services.ServiceScope.TryResolve(out _configurationManager))
            {
                // Requesting the current status is a no-op that reports success, unless a license
                // or module change asks for it to be reapplied.
                if (Context.Runtime.Application.Status == request.NewStatus && !request.LicenseStatusChanged && !request.ModuleStatusChanged)
                {
                    return true;
                }

                // An administrator request cannot override a status the application enforces.
                if (request.NewStatusMode == ApplicationStatusMode.AdministratorDefined && Context.Runtime.Application.StatusMode == ApplicationStatusMode.EnforcedByApplication)
                {
                    Logger.LogWarning("Application status change declined! The application is in an enforced status mode: {Status} / {StatusDescription}", Context.Runtime.Application.Status, Context.Runtime.Application.StatusDescription);
                    return false;
                }

                // While the current status is one of the configuration-update statuses, only a
                // ConfigurationManager requester may change it.
                if (_configurationManager.ConfigurationUpdateApplicationStatus.Contains(Context.Runtime.Application.Status) && request.Requester is not ConfigurationManager)
                {
                    Logger.LogWarning("Application status change declined! A configuration update is in progress!");
                    return false;
                }

                if (StatusUpdateInProgress)
                {
                    Logger.LogWarning("Application status change declined! Another status change request is already in progress!");
                    return false;
                }

                var currentStatus = Context.Runtime.Application.Status;
                var newStatus = request.NewStatus;

                StatusUpdateInProgress = true;

                try
                {
                // The callback compares the actions mapped to the old and new statuses: if they
                // are the same, the modules stay as they are and it succeeds; otherwise the
                // modules are switched to the new action, passing ByPassLicenseCheck through.
                var appStatusChangeResult = await Context.Runtime.Application.ChangeStatusAsync(request, async () =>
                {
                    // Statuses numbered 3 or lower log only their name; higher ones log the
                    // transition banner.
                    Logger.LogDebug((int)newStatus <= 3 ? "{NewStatus}" : "============================== App is in status transition. Target status: {NewStatus} ==============================", newStatus);
                    var success = Context.Runtime.Application.ApplicationStatusActions[currentStatus] == Context.Runtime.Application.ApplicationStatusActions[newStatus];
                    if (!success)
                        success = await _moduleManager.SetModuleActivationStatusAsync(Context.Runtime.Application.ApplicationStatusActions[newStatus], $"App status changing to '{newStatus}'", request.ByPassLicenseCheck);

                    return success;
                });

                if (!appStatusChangeResult)
                {
                    Logger.LogWarning("============================== App status change failed. Current status: {Status} ==============================\nReason: {StatusDescription}", Context.Runtime.Application.Status, Context.Runtime.Application.StatusDescription);
                }
                else
                {
                    // Upload recovery starts only when the status is past Initialized and the
                    // transition enters a Start-mapped status from a different action.
                    if (Context.Runtime.Application.Status > ApplicationStatus.Initialized)
                    {
                        if (Context.Runtime.Application.ApplicationStatusActions[currentStatus] == Context.Runtime.Application.ApplicationStatusActions[newStatus])
                        {
                            Logger.LogDebug("[direct transition between behaviour-like statuses: {CurrentStatus} > {NewStatus}]", currentStatus, newStatus);
                        }
                        else if (Context.Runtime.Application.ApplicationStatusActions[newStatus] == ApplicationAction.Run)
                        {
                            await _fileUploadService.StartUploadRecoveryAsync(Context.MessageFactory.CreateServiceRequest(this));
                        }

                        Logger.LogDebug("============================== App status changed: {Status} ==============================\nReason: {StatusDescription}\nVersion: {ProductVersion}\nUser: {CurrentAccountUser}", Context.Runtime.Application.Status, Context.Runtime.Application.StatusDescription, Context.Runtime.Configuration.ProductVersion, !string.IsNullOrWhiteSpace(Context.Runtime.CurrentAccountUser) ? Context.Runtime.CurrentAccountUser : "n/a");
                    }

                    // A reapplied status (same status with license or module changes) changes
                    // nothing observable here and publishes no event; the request can also
                    // suppress publishing.
                    if (appStatusChangeResult && currentStatus != newStatus && request.PublishStatusChangeEvent && ShouldPublishEvents())
                    {
                        var applicationStatusChangedEvent = Context.EventFactory.CreateChangeEvent<ApplicationStatus, ApplicationStatusChangedEvent, ApplicationTopic>(this, currentStatus, newStatus);
                        await Context.Publisher.PublishAsync(applicationStatusChangedEvent, applicationStatusChangedEvent.Topic);
                    }
                }
                }
                finally
                {
                    // Cleared in finally so that a throwing transition does not block every later
                    // request.
                    StatusUpdateInProgress = false;
                }
            }

            StatusUpdateInProgress = false;
            return true;
        }

        public async Task<HeartBeatSendResponseInfo> SendHeartBeatAsync(bool ghostHeartbeat)
        {
            // Without authentication nothing is sent and the caller gets null.
            if (Context.Runtime.AuthenticationStatus == CloudServiceAuthenticationStatus.NotAuthenticated)
            {
                return null;
            }


            var heartBeat = await Context.MessageFactory.CreateHeartBeatAsync(Context.Runtime.Configuration.ProductVersionShort, Context.Runtime.CurrentPlatform);
            var response = await _heartBeatApiClient.SendHeartBeatAsync(heartBeat);

            // Ghost heartbeats and null responses are still sent and stored below, but they
            // neither advance HeartBeatSendDate nor clear the unauthorized-call log.
            if (!ghostHeartbeat && response != null)
            {
                Context.Runtime.HeartBeatSendDate = DateTime.Now;
                Context.Runtime.UnauthorizedBackendCalls.Clear();
            }

            // Stored in every case, including null, so it always reflects the latest attempt.
            Context.Runtime.LastHeartBeatResponse = response;
            return response;
        }
    }
}
