/*
 * Resumes the application runtime for an installation already stored locally, choosing one of two
 * authentication paths. If an auto-authentication token exists, it refreshes the cloud token and
 * sets the current user. It then either registers a new encryption key (no active installation) or
 * recovers the key and synchronizes with the cloud. Otherwise it rebuilds login info from the
 * stored credentials and authenticates, unless the last login attempt is too old, in which case it
 * clears the stored data and returns false. Both successful paths mark the key as present, save
 * the installation as active, reload configuration and refresh status.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Ui.Modal;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Authentication;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.ApplicationManager.Service
{
    public partial class RuntimeService : ServiceBase<IApplicationManagerContext>, IRuntimeService
    {
        /// <summary>
        /// Returns true once the installation is activated and false only when the stored login has
        /// expired; every other failure surfaces as a thrown exception.
        /// </summary>
        public async Task<bool> ContinueApplicationRuntimeAsync(IServiceRequest<Installation> request)
        {
            // Matches the local record by the request's CloudId; a missing record yields null,
            // which the next line turns into an exception.
            var installation = await _installationRepository.FirstOrDefaultAsync(installation => installation.CloudId == request.Data.CloudId);

            installation.ThrowIfNull("The installation info is not persisted locally!");

            // A non-blank auto-authentication token selects the token path; a blank or null token
            // falls back to the stored email and password.
            if (!string.IsNullOrWhiteSpace(_authenticationData.AutoAuthenticationToken))
            {
                var control = await _authenticationApiClient.RefreshTokenAsync(Context.Runtime.CloudServiceToken);

                // The refreshed access token is handed to the communication service before any key
                // manager call is made.
                await _communicationService.SetTokenAsync(request.Reuse(control.Data.AccessToken));
                Context.Runtime.CurrentAccountUser = installation!.User;

                // A null active installation leads to a fresh key registration, while an existing
                // one leads to key recovery followed by cloud synchronization.
                if (Context.Runtime.ActiveInstallation == null)
                {
                    if (!await _keyManager.RegisterKeyAsync())
                        throw Context.MessageFactory.CreateComponentException(this, "Encryption key registration with cloud service failed!");
                    await RefreshApplicationStatusInternalAsync(true);
                }
                else // Recover attempt
                {
                    var recoverResult = await _keyManager.RecoverKeyAsync();

                    if (recoverResult)
                        Context.Runtime.HasEncryptionKey = true;
                    else
                        throw Context.MessageFactory.CreateComponentException(this, "Encryption key synch with cloud service failed!");

                    await SynchronizeApplicationWithCloudAsync(request);
                }

                // Only the token path stamps the username change date.
                Context.Configuration.ClientPolicy.UsernameChangeDate = DateTime.Now;
            }
            else
            {
                (string.IsNullOrWhiteSpace(_authenticationData.Email) || string.IsNullOrWhiteSpace(_authenticationData.Password))
                    .ThrowIf(true, "Couldn't read existing authentication data!");

                var loginInfo = _communicationService
                                     .Context.ObjectFactory
                                     .CreateLoginInfo(_authenticationData.Email, _authenticationData.Password,
                                                      _authenticationData.OtpKey, _authenticationData.OtpCode, request.Data.CloudId);

                var authenticationResult =
                    Context.MessageFactory
                                    .CreateServiceResponse(this,
                                                           _authenticationData.LoginAttemptDate < DateTime.Now.AddMinutes(-3) ? AuthenticationResult.TokenValidTimeEnded
                                                                                                                              : (await AuthenticateAsync(request.Reuse(loginInfo))).Data.ResultCode);
                // Any result other than Success or TokenValidTimeEnded throws here.
                authenticationResult.ThrowIfFailedOrNotAnyOf(AuthenticationResult.Success, AuthenticationResult.TokenValidTimeEnded);

                if (authenticationResult.Data == AuthenticationResult.TokenValidTimeEnded)
                {
                    // Resets the status and discards the stored credentials, so the next run needs
                    // a fresh login; the configuration is left unchanged.
                    Context.Runtime.AuthenticationStatus = CloudServiceAuthenticationStatus.NotLoggedIn;
                    _authenticationData = new LoginInfo();
                    await RefreshApplicationStatusInternalAsync(true);
                    return false;
                }

                if (!await _keyManager.RegisterKeyAsync())
                    throw Context.MessageFactory.CreateComponentException(this, "Encryption key registration with cloud service failed!");
            }

            // Set on every path that reaches here, including recovery, where it was already set.
            Context.Runtime.HasEncryptionKey = true;

            // The null-forgiving operator relies on the null check made after the lookup.
            Context.Configuration.ClientPolicy.ActiveInstallationId = installation!.Id;
            Context.Configuration.ClientPolicy.AnotherInstallationDetected = false;
            (await _configurationManager.SaveCurrentConfigurationAsync()).ThrowIfNot(true, "Couldn't save configuration!");

            Logger.LogInformation("The installation activated!");

            // The reload and the status refresh run only after the save succeeded, because a
            // failed save throws.
            await _configurationManager.RefreshConfigurationAsync();
            await RefreshApplicationStatusInternalAsync(true);

            return true;
        }
    }
}
