/*
 * Runs a background polling loop for automatic installation. StartAsync first waits until the
 * application status has moved beyond InfoLoaded. It then checks every 60 seconds whether an
 * auto-installation token is configured and the application and installation states allow it, and
 * if so calls PerformFullAutomaticInstallationIfPossibleAsync. That method verifies
 * authentication, cloud reachability and that the active local installation matches the newest
 * active cloud installation, throwing when a check fails. StartAsync catches these exceptions,
 * marks the component as errored and keeps polling until its token source is cancelled.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Installation;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.InstallationManager.Service
{
    public partial class InstallationService : ServiceBase<IInstallationContext>, IInstallationService
    {
        public virtual async Task StartAsync(IServiceRequest request)
        {
            // The flag stays true until the status check below ends the wait or cancellation is
            // requested; a null token source counts as not cancelled.
            _isInitializationInProgress = true;

            // Spins with no delay, re-reading the status each pass; any status at or below
            // InfoLoaded in the enum's order keeps it waiting.
            while (!(CancellationTokenSource?.Token.IsCancellationRequested ?? false) && _isInitializationInProgress)
                _isInitializationInProgress = Context.Runtime.Application.Status <= ApplicationStatus.InfoLoaded;

            // Built once here and passed to every polling pass below.
            var autoInstallationRequest = request.Reuse(new AutoInstallationRequestData());

            while (!(CancellationTokenSource?.Token.IsCancellationRequested ?? false))
            {
                try
                {
                    // All four conditions must hold: a non-blank AutoInstallationToken entry, no
                    // authentication attempt by a real user (timestamp still DateTime.MinValue),
                    // initialization done, and installation either not started or not completed.
                    if (!string.IsNullOrWhiteSpace(Context.Runtime.GetInitConfigEntryValue("AutoInstallationToken")) && (Context.Runtime.UserAttemptedAuthenticationAt == DateTime.MinValue &&
                        (Context.Runtime.Application.Status == ApplicationStatus.InitializationDone &&
                        (Context.Runtime.InstallationStatus == InstallationStatus.NotStarted || Context.Runtime.InstallationStatus == InstallationStatus.NotCompleted))))
                    {

                        _isInstallationInProgress = true;

                        Logger.LogDebug("Starting the full automatic installation sequence! Application Status: {ApplicationStatus}, Installation Status: {InstallationStatus}, Last Authentication Attempt By Real User: {LastAuthenticationAttemptByRealUser}",
                            Context.Runtime.Application.Status, Context.Runtime.InstallationStatus, Context.Runtime.UserAttemptedAuthenticationAt);

                        await PerformFullAutomaticInstallationIfPossibleAsync(autoInstallationRequest);
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged and the loop continues; this method never resets
                    // Status afterwards.
                    Status = ComponentStatus.Error;

                    Logger.LogError(ex, "Installation service failed!");
                }
                finally
                {
                    // Runs after every pass, whether it matched, skipped or threw, so consecutive
                    // checks are at least 60 seconds apart.
                    await Task.Delay(60000);
                }
            }
        }

        private async Task<bool> PerformFullAutomaticInstallationIfPossibleAsync(IServiceRequest<AutoInstallationRequestData> request)
        {
            if (Context.Runtime.AuthenticationStatus != CloudServiceAuthenticationStatus.Authenticated)
                throw Context.MessageFactory.CreateComponentException(this, "Not authenticated!");

            if (Context.Runtime.CloudServiceStatus != CloudServiceStatus.Accessible)
                throw Context.MessageFactory.CreateComponentException(this, "Cloud service is inaccessible!");

            var localInstallation = await _installationRepository.FirstOrDefaultAsync(installation => installation.Id == Context.Configuration.ClientPolicy.ActiveInstallationId);

            localInstallation.ThrowIfNull("There is no active local installation!");

            var cloudInstallations = await _installationApiClient.GetMyInstallationsAsync();

            // Takes the newest installation by CreatedAt among those whose status name is
            // "active"; a null list yields null, which the next check rejects.
            var cloudInstallation = cloudInstallations?.OrderByDescending(installation => installation.CreatedAt).FirstOrDefault(installation => installation.Status?.Name == "active");

            cloudInstallation.ThrowIfNull("There is no active cloud installation!");

            // Compares the local record's CloudId with the chosen cloud installation's Id and
            // throws if they differ.
            if (localInstallation.CloudId != cloudInstallation?.Id)
                throw Context.MessageFactory.CreateComponentException(this, "Current local and cloud installations mismatch!");

            return true;
        }
    }
}
