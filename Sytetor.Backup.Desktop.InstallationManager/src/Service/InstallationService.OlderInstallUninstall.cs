/*
 * Runs the older install, uninstall and candidate operations, each through
 * TryServiceResponseAsync, which produces the IServiceResponse<bool> returned. One install
 * authenticates a domain user with the AutoInstallationToken init entry; the other initializes the
 * database, then writes ServiceCommunicationTokenString to Data\External\init.config under the
 * workspace. Uninstall clears that token and deletes the same file.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging.Options;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System.IO;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.InstallationManager.Service
{
    public partial class InstallationService : ServiceBase<IInstallationContext>, IInstallationService
    {
        public async Task<IServiceResponse<bool>> InstallAsync(IServiceRequest<AutoInstallationRequestData> request)
        {
            return await this.TryServiceResponseAsync(async () =>
            {
                // Fails before any file or network access if the request, its data, token string,
                // domain or user name is null or blank.
                ValidateInstallationRequest(request);
                var serviceCommunicationToken = await File.ReadAllLinesAsync(Path.Join(Context.Runtime.WorkspacePath, "Data\\External\\init.config"));

                // The token used for login comes from the AutoInstallationToken entry of the
                // runtime's init configuration, not from the request data.
                string serviceCommunicationTokenString = Context.Runtime.GetInitConfigEntryValue("AutoInstallationToken");

                // Whitespace-only values count as missing, so authentication is never attempted
                // with an empty token.
                if (string.IsNullOrWhiteSpace(serviceCommunicationTokenString))
                {
                    throw new System.Exception($"No auto installation token found!");
                }

                var loginInfo = _communicationService.Context.ObjectFactory.CreateLoginInfo(request.Data.DomainName, request.Data.UserName, serviceCommunicationTokenString, default);

                Logger.LogDebug("Initiating authentication by auto installation token..");
                var response = await this._runtimeService.AuthenticateAsync(request.Reuse(loginInfo));

                response.ThrowIfFailed("Invalid response!");

                // Only a result code of exactly 200 yields true; a completed response with, for
                // example, 401 returns false instead of throwing.
                bool result = (int)response.Data.ResultCode == 200;

                return result;
            });

        }

        public async Task<IServiceResponse<bool>> UninstallAsync(IServiceRequest request)
        {
            return await this.TryServiceResponseAsync(async () =>
            {
                // Clears the in-memory token first, so it is gone even if the delete below throws.
                ServiceCommunicationTokenString = string.Empty;

                // File.Delete does not fail when the file is already absent, but does throw if the
                // Data\External directory is missing.
                System.IO.File.Delete(Path.Join(Context.Runtime.WorkspacePath, "Data\\External\\init.config"));

                await Task.CompletedTask;

                return true;
            });

        }

        public async Task<IServiceResponse<bool>> CandidateAysnc(IServiceRequest<string> request)
        {
            return await this.TryServiceResponseAsync(async () =>
            {
                // A null request or a null, empty or whitespace string throws; otherwise the
                // candidate is accepted with no further check.
                ValidateCandidateRequest(request);

                await Task.CompletedTask;

                return true;
            });
        }

        private void ValidateCandidateRequest(IServiceRequest<string> request)
        {
            request.ThrowIfNull(nameof(request));
            request.Data.ThrowIfNullOrWhiteSpace(nameof(request.Data));
        }

        
        [System.Diagnostics.CodeAnalysis.SuppressMessage("IDisposableAnalyzers.Correctness", "IDISP007:Don't dispose injected.", Justification = "<Pending>")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("IDisposableAnalyzers.Correctness", "IDISP001:Dispose created.", Justification = "<Pending>")]
        public async Task<IServiceResponse<bool>> InstallAsync(IServiceRequest<InstallationDeleteOptions> request)
        {
            return await this.TryServiceResponseAsync(async () =>
            {
                ValidateInstallationRequest(request);
                // Resolves the database service from the context's lifetime scope on each call
                // rather than holding it as a field.
                var databaseService = Context.LifetimeScope.Resolve<IDatabaseService>();
                var databaseResponse = await databaseService.InitializeDatabaseAsync(request.Reuse(new object()));
                // Stops here on failed initialization, so init.config is written only after the
                // database is ready.
                databaseResponse.ThrowIfFailed("Database initialization failed!");
                await File.WriteAllTextAsync(Path.Join(Context.Runtime.WorkspacePath, "Data\\External\\init.config"), ServiceCommunicationTokenString);
                return true;
            });
        }

        private void ValidateInstallationRequest(IServiceRequest<AutoInstallationRequestData> request)
        {
            request.ThrowIfNull(nameof(request));
            request.Data.ThrowIfNull(nameof(request.Data));
            request.Data.ServiceCommunicationTokenString.ThrowIfNullOrWhiteSpace(nameof(request.Data.ServiceCommunicationTokenString));
            request.Data.DomainName.ThrowIfNullOrWhiteSpace(nameof(request.Data.DomainName));
            request.Data.UserName.ThrowIfNullOrWhiteSpace(nameof(request.Data.UserName));
        }

        /// <summary>
        /// The delete-options overload only needs the request and its data to be non-null.
        /// </summary>
        private void ValidateInstallationRequest(IServiceRequest<InstallationDeleteOptions> request)
        {
            request.ThrowIfNull(nameof(request));
            request.Data.ThrowIfNull(nameof(request.Data));
        }
    }
}
