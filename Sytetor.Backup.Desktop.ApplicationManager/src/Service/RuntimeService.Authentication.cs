/*
 * Signs the user in to the cloud service in one of three modes: an automatic token login, an email
 * and password login, or a follow-up step that sends a one-time code. Credentials and the one-time
 * key are kept in the shared _authenticationData between calls, so a first call that returns
 * OtpRequired stores a key that a second call, carrying only the code, sends back. On success the
 * signed-in user is recorded on the local installation, the encryption key is recovered and the
 * app is synchronised, and the configuration is saved.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

using Autofac;

using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using AutoMapper;

using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Authentication;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.ApplicationManager.Service
{
    public partial class RuntimeService : ServiceBase<IApplicationManagerContext>, IRuntimeService
    {
        public async Task<LoginResult> LoginAsync(IServiceRequest<LoginInfo> request)
        {
            // A second login started while one is running is rejected before the flag is set, so
            // the finally block of the first call still owns the reset.
            this._authenticationInprogress.ThrowIf(true, "Devam eden bir login islemi mevcut..");

            try
            {
                this._authenticationInprogress = true;

                // The branch is chosen by which fields are filled: a token wins over email or
                // password, and a request with none of them is treated as the one-time code step.
                if (!string.IsNullOrWhiteSpace(request.Data.AutoAuthenticationToken))
                {
                    request.Data.AutoAuthenticationUsername.ThrowIfNull("Username for auto installation process wasn't provided!");

                    this._authenticationData.AutoAuthenticationDomain = request.Data.AutoAuthenticationDomain;
                    this._authenticationData.AutoAuthenticationUsername = request.Data.AutoAuthenticationUsername;
                    this._authenticationData.AutoAuthenticationToken = request.Data.AutoAuthenticationToken;

                    this.Logger.LogDebug("Performing authentication. Domain: {domain}, Username: {userName}, Token: ***", request.Data.AutoAuthenticationDomain, request.Data.AutoAuthenticationUsername);
                }
                else if (!string.IsNullOrWhiteSpace(request.Data.Email) || !string.IsNullOrWhiteSpace(request.Data.Password))
                {
                    // Only when the caller gave no installation id. For example, an active
                    // installation with CloudId 42 whose local record is found sends 42; if no
                    // local record matches, the id stays 0.
                    if (request.Data.InstallationId == 0 && this.Context.Runtime.ActiveInstallation?.CloudId != null)
                    {
                        // use cloud id from local active installation
                        var localInstallation = await this._installationRepository.FirstOrDefaultAsync(installation => installation.CloudId == this.Context.Runtime.ActiveInstallation.CloudId);
                        request.Data.InstallationId = localInstallation?.CloudId ?? 0;
                    }

                    this._authenticationData.Email = request.Data.Email;
                    this._authenticationData.Password = request.Data.Password;
                    this._authenticationData.OtpKey = null;
                    request.Data.OtpCode = null;
                    this.Logger.LogDebug("Performing authentication. Email: {domain}, Password: ***", this._authenticationData.Email);
                }
                else
                {
                    // OtpCode is expected to be set
                    this._authenticationData.OtpCode = request.Data.OtpCode;
                }

                // In the code step this sends back the key stored from the earlier OtpRequired
                // response, pairing it with the new code.
                request.Data.OtpKey = this._authenticationData.OtpKey;

                this._authenticationData.LoginAttemptDate = DateTime.Now;
                var response = await this._communicationService.LoginToCloudServiceAsync(request);
                // A failed or missing response throws here, and no stored state changes except the
                // attempt date.
                response.ThrowIfFailedOrNull("Invalid response!");

                switch (response.Data.ResultCode)
                {
                    case AuthenticationResult.Success:
                        // Token logins take the user name from the response, while credential
                        // logins use the email they sent.
                        if (!string.IsNullOrWhiteSpace(request.Data.AutoAuthenticationToken))
                            this.Context.Runtime.CurrentAccountUser = response.Data.AuthenticationData;
                        else
                            this.Context.Runtime.CurrentAccountUser = this._authenticationData.Email;

                        // on successful login set user to active installation
                        var installation = await this._installationRepository.FirstOrDefaultAsync(installation => installation.Id == this.Context.Configuration.ClientPolicy.ActiveInstallationId);
                        if (installation != null)
                        {
                            installation.User = this.Context.Runtime.CurrentAccountUser;
                            await this._installationRepository.UpdateAsync(installation);
                        }

                        // If key recovery fails, the exception skips synchronisation and the
                        // configuration save. The finally block still clears the in-progress flag.
                        if (this.Context.Runtime.ActiveInstallation is not null)
                        {
                            if (await this._keyManager.RecoverKeyAsync())
                            {
                                this.Context.Runtime.HasEncryptionKey = true;
                            }
                            else
                            {
                                throw this.Context.MessageFactory.CreateComponentException(this, "Encryption key synch with cloud service failed!");
                            }

                            await this.SynchronizeApplicationWithCloudAsync(request);
                        }
                        else
                        {
                            // installation is not registered yet
                            // lets see if installation has already been registered on cloud
                            await this.RefreshApplicationStatusInternalAsync(true);
                        }

                        this.Context.Configuration.ClientPolicy.UsernameChangeDate = DateTime.Now;

                        var configurationSaved = await this._configurationManager.SaveCurrentConfigurationAsync();
                        configurationSaved.ThrowIfNot(true, "Couldn't save configuration!");
                        break;

                    case AuthenticationResult.OtpRequired:
                        // The same AuthenticationData field carries the one-time key here and the
                        // user name on success.
                        this._authenticationData.OtpKey = response.Data.AuthenticationData;
                        break;

                    // Other result codes change no state and are simply handed back for the caller
                    // to inspect.
                    default:
                        break;
                }

                return response.Data;
            }
            finally
            {
                // Runs even when a step above throws, so a failed login never blocks the next one.
                this._authenticationInprogress = false;
            }
        }
    }
}
