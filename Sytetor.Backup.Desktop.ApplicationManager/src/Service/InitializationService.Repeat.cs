/*
 * Brings the desktop backup application's core up in a fixed order. When a config file asks for
 * it, it also sets up monitored folders and database backup tasks automatically. InitializeAsync
 * sets process-wide HTTP settings, then runs eight Ensure steps in turn, each checked with
 * ThrowIfFailedOrNot, so the first step that fails or yields false stops the rest. The steps share
 * state through Context.Runtime and Context.Configuration, and later steps read the cloud,
 * authentication and installation status that earlier ones refresh. The automation path loads
 * appconfig.json into _appconfig, authenticates and activates an installation if needed, passes
 * the folder and task lists to two automation managers, then writes _appconfig back to the
 * workspace.
 */
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Autofac;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Sytetor.Backup.Desktop.ApplicationManager.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Automatization;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;

namespace Sytetor.Backup.Desktop.ApplicationManager.Service;

/// <summary>
/// Context, Logger and the TryServiceResponse helpers used throughout are inherited from
/// ServiceBase, built on the lifetime scope passed to the base constructor.
/// </summary>
public class InitializationService : ServiceBase<IApplicationManagerContext>, IInitializationService
{
    private readonly ICommonContext _commonContext;
    private readonly IDataAccessService _dataAccessService;
    private readonly IExternalLicenseService _externalLicenseService;
    private readonly IStatusManager _statusManager;
    private readonly IConfigurationManager _configurationManager;
    private readonly IKeyManager _keyManager;
    private readonly IModuleManager _moduleManager;
    private readonly ICommunicationService _communicationService;
    private readonly IRuntimeService _runtimeService;
    /// <summary>
    /// Holds the automation config loaded by ReadAutomazitationConfigFile. It stays null until that
    /// read succeeds, so AuthenticateUserAsync, the manager calls and SaveAutomatizationConfigFile
    /// depend on the read having run first in StartAutomatizationActivityManagerAsync.
    /// </summary>
    public AutomatizationActivityConfig _appconfig;
    private readonly IInstallationService _installationService;
    /// <summary>
    /// Both automation managers use the interface name IActivityAutomatizationManager but come from
    /// the FolderBackup and DatabaseBackup namespaces, which is why they are fully qualified.
    /// </summary>
    private readonly Interoperability.Domains.FolderBackup.Service.IActivityAutomatizationManager _folderActivityAutomatizationManager;
    private readonly Interoperability.Domains.DatabaseBackup.Service.IActivityAutomatizationManager _databaseBackupActivityAutomatizationManager;

    public InitializationService(
        ILifetimeScope lifetimeScope,
        ICommonContext commonContext,
        IDataAccessService dataAccessService,
        IExternalLicenseService externalLicenseService,
        IStatusManager statusManager,
        IConfigurationManager configurationManager,
        IKeyManager keyManager,
        IModuleManager moduleManager,
        ICommunicationService communicationService,
        Interoperability.Domains.FolderBackup.Service.IActivityAutomatizationManager folderActivityAutomatizationManager,
        Interoperability.Domains.DatabaseBackup.Service.IActivityAutomatizationManager databaseBackupActivityAutomatizationManager,
        IRuntimeService runtimeService,
        IInstallationService installationService) : base(lifetimeScope)
    {
        _commonContext = commonContext;
        _dataAccessService = dataAccessService;
        _externalLicenseService = externalLicenseService;
        _statusManager = statusManager;
        _configurationManager = configurationManager;
        _keyManager = keyManager;
        _moduleManager = moduleManager;
        _communicationService = communicationService;
        _folderActivityAutomatizationManager = folderActivityAutomatizationManager;
        _databaseBackupActivityAutomatizationManager = databaseBackupActivityAutomatizationManager;
        _runtimeService = runtimeService;
        _installationService = installationService;
    }

    /// <summary>
    /// The order of the Ensure steps matters. EnsureInstallationAsync reads the cloud and
    /// authentication status refreshed by the two steps before it. EnsureRuntimeAsync reads
    /// Context.Configuration refreshed by EnsureConfigurationAsync and the active installation
    /// found by EnsureInstallationAsync.
    /// </summary>
    public async Task<IServiceResponse<bool>> InitializeAsync(
        IServiceRequest<InitializationContext> request)
        => await TryServiceResponseAsync<bool>(async () =>
        {
            // Set validation callback
            ServicePointManager.Expect100Continue = true;
            // These three settings are global to ServicePointManager, so they affect every such
            // connection in the process, not just this service. The callback accepts a server
            // certificate only when the platform's own check reported SslPolicyErrors.None.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(
                (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None);

            // Set the SecurityProtocolType flag from the runtime configuration
            ServicePointManager.SecurityProtocol = Context.Runtime.Configuration.SecurityProtocolType;

            // Ensure workspace directory exists
            (await EnsureWorkspaceAsync(request))
                .ThrowIfFailedOrNot(true, "App core initialization failed.");

            // Verify local database
            (await EnsureLocalDatabaseAsync(request))
                .ThrowIfFailedOrNot(true, "App core initialization failed.");

            // Ensure cloud service accessibility
            (await EnsureCloudServiceAccessAsync(request))
                .ThrowIfFailedOrNot(true, "App core initialization failed.");

            // Ensure authentication
            (await EnsureAuthenticationAsync(request))
                .ThrowIfFailedOrNot(true, "App core initialization failed.");

            // Ensure installation status
            (await EnsureInstallationAsync(request))
                .ThrowIfFailedOrNot(true, "App core initialization failed.");

            // Refresh global configuration
            (await EnsureConfigurationAsync(request))
                .ThrowIfFailedOrNot(true, "App core initialization failed.");

            // Check runtime information
            (await EnsureRuntimeAsync(request))
                .ThrowIfFailedOrNot(true, "App core initialization failed.");

            // Load application modules
            (await EnsureModulesAsync(request))
                .ThrowIfFailedOrNot(true, "App core initialization failed.");

            // Log debug message
            Logger.LogDebug("App core initialization is successful.");

            // The automation run is optional and starts only after every core step has succeeded.
            // Any error while reading the execution-path appconfig.json makes the check return
            // false and skips it.
            if(await EnsureAutomatizationActivityExecution())
            {
                // Exceptions from the automation run are not caught here, so a failure leaves this
                // lambda before reaching return true.
                await StartAutomatizationActivityManagerAsync(request);
            }

            return true;
        });

    /// <summary>
    /// Reads appconfig.json from the execution path, not the workspace copy that
    /// StartAutomatizationActivityManagerAsync later reads. A missing file, malformed JSON, or a
    /// null deserialization result all end in the catch, which logs the error and returns false.
    /// </summary>
    public async Task<bool> EnsureAutomatizationActivityExecution()
    {
        try
        {
            var applicationPath = IRuntimeInfo.ExecutionPathS;
            var fileName = "appconfig.json";
            var configFilePath = Path.Join(applicationPath, fileName);
            var text = await File.ReadAllTextAsync(configFilePath);
            var config = JsonConvert.DeserializeObject<AutomatizationActivityConfig>(text);

            return config.RunwithAutomatizatiedConfigFile;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"EnsureActivityAutomatization error.");
            return false;
        }

    }

    /// <summary>
    /// Runs in a fixed order: load config, authenticate, activate an installation, hand off folders
    /// and tasks, then save. A later step never runs once an earlier one throws.
    /// </summary>
    public async Task StartAutomatizationActivityManagerAsync(
    IServiceRequest<InitializationContext> request)
    {
        try
        {
            // This must come first, because every following step reads _appconfig.
            var readResult = ReadAutomazitationConfigFile();
            if (!readResult)
            {
                throw new Exception("Automatization activity config file reading failed!");
            }

            // Authenticate the configured user if necessary
            if (Context.Runtime.AuthenticationStatus != CloudServiceAuthenticationStatus.Available && !(await AuthenticateUserAsync(request)))
            {
                // Because && short-circuits, AuthenticateUserAsync is called only when the runtime
                // does not already report Available. If it returns false, the run stops here.
                throw new Exception("Automatization activity user authentication failed!");
            }

            // Activate an installation if none is active
            if (Context.Runtime.ActiveInstallation == null && !(await ActivateUserInstallationAsync()))
            {
                // An installation is activated only when Context.Runtime has no active one. An
                // existing installation is left as it is.
                throw new Exception("Automatization activity user installation failed!");
            }

            // Folders are checked before they are added, and deleted database tasks are checked
            // before automation. Each pair receives the same list taken from _appconfig.
            await _folderActivityAutomatizationManager.CkeckMonitoredFoldersAsync(_appconfig.Folders);
            await _folderActivityAutomatizationManager.AddMonitoredFoldersAsync(_appconfig.Folders);
            await _databaseBackupActivityAutomatizationManager.CheckDeletedDatabaseBackupTaskAsync(_appconfig.DatabaseBackupTasks);
            await _databaseBackupActivityAutomatizationManager.AutomatizateDatabaseBackupTasks(_appconfig.DatabaseBackupTasks);

            // The save writes _appconfig to the workspace copy, so whatever state it holds after
            // the manager calls is what the next ReadAutomazitationConfigFile loads.
            var saveResult = SaveAutomatizationConfigFile();
            if (!saveResult)
            {
                throw new Exception("Authorization config file save failed!");
            }
        }
        catch (Exception ex)
        {
            // Only the message of the caught exception is carried into the component exception.
            // This covers the three explicit throws above and any failure from the manager calls.
            throw Context.MessageFactory.CreateComponentException(this, $"StartActivityAutomatizationManagerAsync failed! ex : {ex.Message}");
        }
    }

    #region Core Startup Steps
    /// <summary>
    /// The result is true when the workspace folder already exists or CreateFolder reports success.
    /// If the first attempt throws, the error is logged and the same check runs once more. An
    /// exception from that retry is not caught inside this lambda.
    /// </summary>
    public Task<IServiceResponse<bool>> EnsureWorkspaceAsync(
        IServiceRequest request) => TryServiceResponse<bool>(
            () =>
            {
                // Local workspace
                var path = Context.Runtime.WorkspacePath;
                var retVal = false;
                try { retVal = Directory.Exists(path) || Context.Runtime.CreateFolder(path, "Workspace"); }
                catch (Exception ex) { Logger.LogError(ex, "Workspace directory verification failed! Retrying.."); retVal = Directory.Exists(path) || Context.Runtime.CreateFolder(path, "Workspace"); }

                // Return output
                return retVal;
            }).AsTaskResult();

    /// <summary>
    /// Delegates entirely to the data access service, whose response becomes this step's result.
    /// </summary>
    public async Task<IServiceResponse<bool>> EnsureLocalDatabaseAsync(
        IServiceRequest request)
        => await _dataAccessService.EnsureDatabaseAsync(request);

    /// <summary>
    /// Returns false only when an active installation exists, authentication is Available, and
    /// HasEncryptionKey is false. For example, with an installation present, authentication
    /// Available but the cloud unavailable, the key is not recovered. HasEncryptionKey then keeps
    /// its earlier value, and if that is false, initialization fails at this step.
    /// </summary>
    public async Task<IServiceResponse<bool>> EnsureInstallationAsync(
        IServiceRequest request)
        => await TryServiceResponseAsync<bool>(async () =>
        {
            // Get an up-to-date installation status
            (await _statusManager.RefreshInstallationStatusAsync())
                .ThrowIf(false, "Couldn't get the installation status!");

            // Verify an active installation is present
            if (Context.Runtime.ActiveInstallation == null)
                Logger.LogWarning($"No active installation found!");

            // Ensure cloud service and authentication functionality is accessible
            else if (Context.Runtime.CloudServiceStatus == CloudServiceStatus.Available && Context.Runtime.AuthenticationStatus == CloudServiceAuthenticationStatus.Available)

                // Recover local encryption key if necessary
                Context.Runtime.HasEncryptionKey = await _keyManager.RecoverKeyAsync();

            // Notify disabled encryption operation
            else Logger.LogWarning("Sensitive data encryption functionality is disabled as the encryption key is not present!");

            // Return result
            return Context.Runtime.ActiveInstallation == null || Context.Runtime.AuthenticationStatus != CloudServiceAuthenticationStatus.Available || Context.Runtime.HasEncryptionKey;
        });

    /// <summary>
    /// Always returns true, so an unreachable cloud service never stops initialization by itself.
    /// Errors from the status refresh are swallowed, leaving CloudServiceStatus as it was. Only a
    /// throw from StartAsync can fail this step.
    /// </summary>
    public async Task<IServiceResponse<bool>> EnsureCloudServiceAccessAsync(
        IServiceRequest request)
        => await TryServiceResponseAsync<bool>(async () =>
        {
            // Try to get an up-to-date cloud service status
            try { await _statusManager.RefreshCloudServiceStatusAsync(); }
            catch { }

            // Check the call result
            if (Context.Runtime.CloudServiceStatus == CloudServiceStatus.Available)

                // Initiate the communication service socket connection
                await _communicationService.StartAsync(Context.MessageFactory.CreateServiceRequest(this));

            // Notify the communication disable operation
            else Logger.LogWarning("Cloud service is not accessible!");

            // Return result
            return true;
        });


    /// <summary>
    /// A failed status refresh throws. Missing authentication data, however, only logs a warning,
    /// so initialization continues unauthenticated and later steps see a non-Available status.
    /// </summary>
    public async Task<IServiceResponse<bool>> EnsureAuthenticationAsync(
        IServiceRequest request)
        => await TryServiceResponseAsync<bool>(async () =>
        {
            // Get the authentication status
            (await _statusManager.RefreshAuthenticationStatusAsync())
                .ThrowIf(false, "Couldn't get the installation status!");

            // Notify unavailable authentication
            if (Context.Runtime.AuthenticationStatus != CloudServiceAuthenticationStatus.Available)
                Logger.LogWarning("No authentication data found!");

            // Return operation result
            return true;
        });

    /// <summary>
    /// The refresh must return exactly true, otherwise this step throws and initialization stops
    /// before the runtime and module steps.
    /// </summary>
    public async Task<IServiceResponse<bool>> EnsureConfigurationAsync(
        IServiceRequest request)
        => await TryServiceResponseAsync<bool>(async () =>
        {
            // Refresh global configuration
            (await _configurationManager.RefreshConfigurationAsync())
                .ThrowIfNot(true, "Configuration refresh failed!");

            // Return result
            return true;
        });

    /// <summary>
    /// Refreshes license, quota and resource status, applies account policies to runtime state, and
    /// handles licensing or automatic installation. It then throws with the text Validate writes
    /// into validationResult if runtime validation fails. Validation therefore sees all the state
    /// set earlier in this method.
    /// </summary>
    public async Task<IServiceResponse<bool>> EnsureRuntimeAsync(
        IServiceRequest request)
        => await TryServiceResponseAsync<bool>(async () =>
        {
            // Set initial validation result
            var validationResult = "OK";

            // Refresh runtime resources
            await _statusManager.RefreshLicenseStatusAsync();
            await _statusManager.RefreshQuotaStatusAsync();
            // The results of these three refreshes are not checked, so a failed refresh does not
            // stop this step.
            await _statusManager.RefreshResourceStatusAsync();

            // Modifiy account policies if necessary
            if (!Context.Configuration.AccountPolicy.AllowEmailBackup)
                Context.Configuration.ClientPolicy.Update(this, existingPolicy =>
                {
                    // When the account policy forbids email backup, the client policy's
                    // intervention flag is forced to false.
                    existingPolicy.AllowEmailBackupIntervention = false;
                }, out _, true);

            // Lock user interface if necessary
            Context.Runtime.IsUserInterfaceLocked = Context.Configuration.AccountPolicy.UserInterfaceProtection && !string.IsNullOrWhiteSpace(Context.Configuration.AccountPolicy.UserInterfacePassword);
            // A blank or whitespace LocalUserName, or no active installation at all, falls back to
            // Environment.UserName. For example, LocalUserName "  " yields the process's current
            // user name.
            Context.Runtime.CurrentOsUser = !string.IsNullOrWhiteSpace(Context.Runtime.ActiveInstallation?.LocalUserName)
                ? Context.Runtime.ActiveInstallation.LocalUserName
                : Environment.UserName;
            // Check if there is an active installation
            string error = null;
            // Without an active installation, available licensing data is fetched. With one, an
            // automatic full installation is attempted, but only if the init config has an
            // InstallerUser entry.
            if (Context.Runtime.ActiveInstallation == null)
            {
                // Create the initial licensing query message
                var query = _commonContext.MessageFactory.CreateLicensingQuery();
                // Each entry that passes IsValid is appended to LicensingStatus, and invalid
                // entries are skipped without failing the step. A failed response throws before
                // the loop.
                var message = _commonContext.MessageFactory.CreateServiceRequest(this, query);

                // Retrieve available licensing data from external license service
                var response = await _externalLicenseService.GetAvailableLicensingDataAsync(message);

                // Ensure the response is successful
                response.ThrowIfFailed("Invalid response!");

                // Update licensing status using valid licensing information
                foreach (var info in response.Data)
                    if (info.IsValid(ref error))
                        Context.Runtime.LicensingStatus.Add(info);
            }
            else if (Context.Runtime.GetInitConfigEntryValue("InstallerUser") != null)
            {
                // The result of the automatic installation is not checked here, so this call fails
                // the step only if it throws.
                await _installationService.PerformFullAutomaticInstallationIfPossibleAsync(
                    request.Reuse(new AutoInstallationRequestData()
                    {
                        Type = Interoperability.Domains.Installation.Model.FullInstallationExecutionType.OnlyFullInstallation,
                    }));

            }

            // Check runtime validation
            (Context.Runtime?.Validate(ref validationResult) ?? false).ThrowIf(false, validationResult);

            // Return operation result
            return true;
        });

    /// <summary>
    /// Modules are loaded before they are initialized. A false result from either call throws a
    /// component exception that fails initialization.
    /// </summary>
    public async Task<IServiceResponse<bool>> EnsureModulesAsync(
        IServiceRequest request)
        => await TryServiceResponseAsync<bool>(async () =>
        {
            // Load application modules
            if (!_moduleManager.LoadModules())
                throw Context.MessageFactory.CreateComponentException(this, "Module load failed!");

            // Initialize application modules
            if (!await _moduleManager.InitializeModulesAsync())
                throw Context.MessageFactory.CreateComponentException(this, "Module initialization failed!");

            // Return operation result
            return true;
        });

    #endregion
    #region Activity Automatization

    /// <summary>
    /// Prefers the workspace copy of appconfig.json. On first use, the copy is seeded from the
    /// execution path. If neither file exists, ReadAllText throws and the method returns false. All
    /// exceptions are swallowed without logging, so callers learn only that the read failed.
    /// </summary>
    private bool ReadAutomazitationConfigFile()
    {
        try
        {
            var workspacePath = IRuntimeInfo.WorkspacePathS;
            var fileName = "appconfig.json";
            var configFilePath = Path.Join(workspacePath, fileName);
            if (!File.Exists(configFilePath))
            {
                var applicationPath = IRuntimeInfo.ExecutionPathS;
                var sourceConfigFilePath = Path.Join(applicationPath, fileName);
                if (File.Exists(sourceConfigFilePath))
                {
                    File.Copy(sourceConfigFilePath, configFilePath, true);
                }
            }
            var jsonString = File.ReadAllText(configFilePath);
            // _appconfig is replaced on every successful read, so the latest file contents drive
            // the rest of the automation run.
            _appconfig = JsonConvert.DeserializeObject<AutomatizationActivityConfig>(jsonString);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Serializes the current _appconfig as indented JSON over the workspace appconfig.json. Any
    /// exception, for example an unwritable workspace, is turned into false without logging.
    /// </summary>
    private bool SaveAutomatizationConfigFile()
    {
        try
        {
            var workspacePath = IRuntimeInfo.WorkspacePathS;
            var filename = "appconfig.json";
            var configFilePath = Path.Join(workspacePath, filename);
            var jsonString = JsonConvert.SerializeObject(_appconfig, Formatting.Indented);
            File.WriteAllText(configFilePath, jsonString);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Succeeds only when the authentication response is successful and its result code is
    /// Accepted. The configured user object is sent as the request data.
    /// </summary>
    private async Task<bool> AuthenticateUserAsync(
        IServiceRequest request)
    {
        // An email containing "@USERNAME" is rejected without contacting the runtime service. The
        // caller then throws and the automation run stops.
        if (_appconfig.User.Email.Contains("@USERNAME")) return false;
        var loginInfo = _runtimeService.Context.MessageFactory.CreateServiceRequest(request, _appconfig.User);
        var response = await _runtimeService.AuthenticateAsync(loginInfo);
        return response.IsSuccessful && response.Data.ResultCode == Interoperability.Domains.Communication.Model.LoginResultCode.Accepted;
    }

    /// <summary>
    /// Builds a server-type installation request for the current platform, with an empty local user
    /// name and no overwriting of existing files. It is mapped to an Installation through the
    /// installation service's AutoMapper instance and then made active.
    /// </summary>
    private async Task<bool> ActivateUserInstallationAsync()
    {
        var installationRequestDto = new AutomazitationInstallationRequestDto()
        {
            InstallationType = Interoperability.Domains.Installation.Model.InstallationType.Server,
            LocalUserName = "",
            Platform = Context.Runtime.CurrentPlatform,
            OverwriteExistingFiles = false,
            SaveAsFolder = null,
        };
        var installation = _installationService.Context.Mapper.Map<Installation>(installationRequestDto);
        var installationRequest = _installationService.Context.MessageFactory.CreateServiceRequest(this, installation);
        (await _installationService.SetActiveInstallationAsync(installationRequest))
            .ThrowIfFailedOrNot(true, "Invalid response!");
        // Success is judged by the runtime's InstallationStatus after the call. The response
        // itself only has to be successful and true to avoid the throw above.
        return Context.Runtime.InstallationStatus == InstallationStatus.Installed;
    }
    #endregion
}
