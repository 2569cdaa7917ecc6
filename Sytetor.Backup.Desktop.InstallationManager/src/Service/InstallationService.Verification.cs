/*
 * Holds the installation checks and the auto-installation sign-in for the installation service,
 * each public method wrapping its work in TryServiceResponseAsync so that thrown exceptions become
 * the service response. Verification compares the local active installation, looked up by the
 * policy's ActiveInstallationId, with the newest cloud installation whose status is "active", and
 * requires matching ids. Auto-installation reads a token from the init config and passes it as the
 * secret in a login through the runtime service. ValidateInstallationRequest gates requests on the
 * initialization and installation flags, and TruncateTablesAsync clears SQLite tables.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.InstallationManager.Service
{
    public partial class InstallationService : ServiceBase<IInstallationContext>, IInstallationService
    {
        public async Task<IServiceResponse<bool>> VerifyCurrentInstallationAsync(IServiceRequest request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // Authentication and online status are checked before any repository or API call,
                // so an offline or signed-out client fails with a clear message instead of a
                // network error.
                if (Context.Runtime.AuthenticationStatus != CloudServiceAuthenticationStatus.Authenticated)
                    throw Context.MessageFactory.CreateComponentException(this, "Not authenticated!");

                if (Context.Runtime.CloudServiceStatus != CloudServiceStatus.Online)
                    throw Context.MessageFactory.CreateComponentException(this, "Cloud service is inaccessible!");

                // Local active installation
                var activeInstallation = await _installationRepository.FirstOrDefaultAsync(installation => installation.Id == Context.Configuration.ClientPolicy.ActiveInstallationId);

                activeInstallation.ThrowIfNull("There is no active local installation!");

                // Cloud active installation
                var cloudActiveInstallation = (await _installationApiClient.GetMyInstallationsAsync())?
                    .OrderByDescending(installation => installation.CreatedAt)
                    .FirstOrDefault(installation => installation.Status?.Name == "active");

                cloudActiveInstallation.ThrowIfNull("There is no active cloud installation!");

                // The local installation's CloudId must equal the selected cloud installation's
                // Id, so a newer active cloud installation also counts as a mismatch.
                if (activeInstallation!.CloudId != cloudActiveInstallation?.Id)
                    throw Context.MessageFactory.CreateComponentException(this, "Current local and cloud installations mismatch!");

                return true;
            });
        }

        public Task<IServiceResponse<bool>> HasAutoInstallationDataAsync(IServiceRequest request)
            => TryServiceResponseAsync(async () =>
            {
                // Whitespace-only token values count as missing, the same rule
                // AuthenticateByAutoInstallationTokenAsync applies before it logs in.
                return !string.IsNullOrWhiteSpace(Context.Runtime.GetInitConfigEntryValue("AutoInstallationToken"));
            });

        public Task<IServiceResponse<bool>> AuthenticateByAutoInstallationTokenAsync(IServiceRequest<AutoInstallationRequestData> request)
            => TryServiceResponseAsync(async () =>
            {
                ValidateInstallationRequest(request);

                await System.IO.File.ReadAllLinesAsync(Path.Join(Context.Runtime.WorkspacePath, "Data\\External\\init.config"));

                string? externalToken = Context.Runtime.GetInitConfigEntryValue("AutoInstallationToken");

                if (string.IsNullOrWhiteSpace(externalToken))
                    throw new Exception("No auto installation token found!");

                // The token takes the place of the password argument, and the trailing argument is
                // passed as null.
                var login = _communicationService.Context.ObjectFactory
                    .CreateLoginInfo(request.Data.DomainName, request.Data.UserName, externalToken, (long?)null);

                Logger.LogDebug("Initiating authentication by auto installation token..");

                var loginResult = await _runtimeService.AuthenticateAsync(request.Reuse(login));

                loginResult.ThrowIfFailed("Invalid response!");

                // Only a result code that casts to 200 yields true; any other code returns false
                // rather than throwing.
                return (int)loginResult.Data.ResultCode == 200;
            });

        public async Task<IServiceResponse<bool>> HasActiveCloudInstallationAsync(IServiceRequest request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                ValidateInstallationRequest(request);

                var activeInstallation = await _installationApiClient.GetActiveInstallationAsync();

                return activeInstallation is not null;
            });
        }

        private void ValidateInstallationRequest(IServiceRequest request)
        {
            _isInitializationInProgress.ThrowIf(true, "Please wait for app initialization process to end!");

            // Calls whose Source is this service skip the installation check, so the service can
            // still call its own methods while its installation is running.
            if (!ReferenceEquals(request.Source, this))
                _isInstallationInProgress.ThrowIf(true, "Please wait for current installation process to end!");
        }

        private async Task TruncateTablesAsync(params string[] tableNames)
        {
            foreach (var tableName in tableNames)
            {
                // Embedded double quotes are doubled for the quoted identifier, so a"b becomes
                // "a""b", and single quotes are doubled for the string literal, so o'k becomes
                // 'o''k'.
                var quotedName = tableName?.Replace("\"", "\"\"");
                var literalName = tableName?.Replace("'", "''");
                // Removing the sqlite_sequence row resets the AUTOINCREMENT counter, so new rows
                // in the emptied table are numbered from the start again.
                await _installationRepository.ExecuteSqlCommandAsync(
$@"DELETE FROM ""{quotedName}"";
                DELETE FROM sqlite_sequence WHERE name='{literalName}';");
            }
        }
    }
}
