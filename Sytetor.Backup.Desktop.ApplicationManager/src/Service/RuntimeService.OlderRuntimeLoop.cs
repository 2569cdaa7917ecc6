/*
 * Runs the application's background status loop and handles start, stop and login commands. The
 * loop waits for any status update in `_statusManager` to finish, refreshes the status (deeply
 * when the last deep refresh is too old), and sends a heartbeat when due. It repeats until
 * `Context.Runtime.Application.Status` becomes Stopped. Start and Stop change that same status by
 * sending a request built by the message factory to `_statusManager`. Login loads the
 * installation, logs in, saves the updated installation and then calls `ServiceStore.StartAsync`,
 * in that order.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Command;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Request;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Request;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.ApplicationManager.Service
{
    public partial class RuntimeService : ServiceBase<IApplicationManagerContext>, IRuntimeService
    {
        #region Background Jobs
        /// <summary>
        /// Runs the loop on the thread pool, so awaiting this method completes only once the
        /// application status is Stopped.
        /// </summary>
        private async Task StartRuntimeLoop(TimeSpan statusUpdateWaitThreshold)
        {
            await Task.Run(async () =>
            {
                // Checked only at the start of each pass, so a stop is noticed after the current
                // pass and its 10-second delay.
                while (Context.Runtime.Application.Status != ApplicationStatus.Stopped)
                {
                    try
                    {
                        // Waits, up to statusUpdateWaitThreshold, for an in-progress status update
                        // to finish, so the refresh below does not overlap it.
                        WaitFor(() => !_statusManager.StatusUpdateInProgress, options => options.Timeout = statusUpdateWaitThreshold);
                        // Deep refresh is chosen when the last deep refresh is older than the
                        // configured interval. For example, with a 1-hour interval, a deep refresh
                        // 90 minutes ago gives true and one 30 minutes ago gives false.
                        await RefreshApplicationStatusInternalAsync(Context.Runtime.Application.StatusDeepRefreshDate < DateTime.Now - Context.Configuration.GlobalPolicy.ApplicationStatusDeepRefreshInterval);

                        // A heartbeat goes out only when the current status maps to Required and
                        // the last heartbeat is older than heart_beat_period. For example, with a
                        // 60 s period, a heartbeat sent 70 s ago triggers a new one. A status
                        // missing from the dictionary throws and is handled by the catch below.
                        if (Context.Runtime.Application.ApplicationStatusActions[Context.Runtime.Application.Status] == ApplicationAction.Required &&
                            Context.Runtime.HeartBeatSendDate < DateTime.Now.Subtract(Context.Configuration.SystemSettings.heart_beat_period))

                            await SendHeartBeatAsync();
                    }
                    catch (Exception ex)
                    {
                        // A failed pass marks the component Idle, but the loop keeps running
                        // because its condition depends only on the application status.
                        Status = Interoperability.Base.Encapsulation.Component.ComponentStatus.Idle;
                        Logger.LogError(ex, "Runtime service failed!");
                    }
                    finally
                    {
                        // The pause runs after both success and failure, so repeated errors still
                        // wait 10 seconds between passes.
                        await Task.Delay(10000);
                    }
                }
            });
        }
        #endregion

        #region Command-Query Methods
        /// <summary>
        /// Hides the base Start and asks the status manager to set Started in Logic mode, recording
        /// request.Source as the cause.
        /// </summary>
        public new async Task Start(IServiceRequest request)
        {
            await RunCommand(async () =>
            {
                var statusChangedRequest = Context.MessageFactory.CreateApplicationStatusChangeRequestMessage(
                    this,
                    ApplicationStatus.Started,
                    ApplicationStatusMode.Logic, $"Enforced by {request.Source}");

                //Change application status
                (await _statusManager.SetApplicationStatusAsync(statusChangedRequest))
                    .ThrowIfNot(true, "Application start attempt failed!");

                // Any failure has already thrown in ThrowIfNot, so reaching this line means the
                // status change succeeded.
                return true;
            });
        }

        public async Task Stop(IServiceRequest<ApplicationStopRequest> request)
        {
            await RunCommand(async () =>
            {
                // Takes the stop reason and mode from request.Data, which must be non-null, and
                // sets StopProcess so that the stop covers the process.
                var statusChangedRequest = Context.MessageFactory.CreateApplicationStatusChangeRequestMessage(
                    this,
                    request.Data!.StopReason,
                    request.Data.StopMode,
                    $"Enforced by {request.Source}", StopProcess: true);

                //Change application status
                (await _statusManager.SetApplicationStatusAsync(statusChangedRequest))
                    .ThrowIfNot(true, "Couldn't change application status!");

                return true;
            });
        }

        /// <summary>
        /// Finds the installation by machine GUID and logs in with its encrypted identity. It then
        /// saves the new credentials and expiry returned by the login, keeping the same
        /// installation Id. The service starts only after that save succeeds, because each step
        /// throws on failure before the next one runs.
        /// </summary>
        public async Task<LoginResult> Login(IServiceRequest<LoginInfo> request)
        {
            //Get installation from db
            Installation installationData = await Context.ServiceStore.FindInstallationAsync(
                new DataSingleRequest { Source = this, Parameters = new Dictionary<string, object> { { nameof(request.Data.ClientCredentials.MachineGuid), request.Data.ClientCredentials.MachineGuid } } });

            //Login request is used to check integrity and validation of the server and credentials
            LoginResult? loginResult = (await Context.ServiceStore
                .LoginAsync(new CommunicationRequest { Data = request.Data, Source = this, Parameters = new Dictionary<string, object> { { nameof(installationData.EncryptedInstallationIdentity), installationData.EncryptedInstallationIdentity } } }))
                .Data;

            //Update installation model
            var updatedInstallationModel = Context.DataObjectFactory.CreateInstallationObject(
                new object(),
                Context.Configuration,
                request.Data.ApplicationCredentials.ApplicationName,
                request.Data.ClientCredentials.MachineGuid,
                loginResult.EncryptedInstallationCredentials,
                request.Data.ClientCredentials.Username,
                loginResult.ValidityExpireDate,
                installationData.Id);

            //Save updated installation model to database
            (await RunCommand(() => Context.ServiceStore.UpdateInstallationAsync(
                new DataSingleRequest<Installation> { Source = this, Data = updatedInstallationModel }))).ThrowIfNot(true);

            //Once update is succeeded, start runtime loop 
            (await Context.ServiceStore.StartAsync(new ServiceRequest())).ThrowIfNot(true);

            //Return login result for further actions
            return loginResult;
        }
        #endregion
    }
}
