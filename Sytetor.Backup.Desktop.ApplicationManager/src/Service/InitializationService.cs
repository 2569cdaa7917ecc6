/*
 * Runs the desktop application's startup sequence as a fixed chain of steps: workspace folder,
 * local database, cloud reachability, authentication, installation and encryption key,
 * configuration, runtime status, then modules. Each step's response is checked with
 * ThrowIfFailedOrNot(true, ...) before the next step runs. After the chain, an automatization
 * config file named appconfig.json is looked for in the workspace and copied there from the
 * execution folder if it is missing. If the file's flag is set, the service authenticates,
 * activates an installation, syncs monitored folders and database backup tasks from the file, and
 * writes the file back. Most steps read and write the shared Context.Runtime state, so later steps
 * depend on what earlier ones stored.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Authentication;
using Sytetor.Backup.Desktop.ApplicationManager.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Behavior;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Automatization;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Utility;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.ApplicationManager.Service;

/// <summary>
/// Each public Ensure method wraps its work in TryServiceResponse or TryServiceResponseAsync from
/// the base class, so callers receive a service response with a bool result rather than handling
/// the work directly.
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
    /// Holds the automatization config between ReadAutomazitationConfigFile and
    /// SaveAutomatizationConfigFile. It is null until that read succeeds, and AuthenticateUserAsync
    /// and both automatization managers read their data from it.
    /// </summary>
    public AutomatizationActivityConfig _appconfig;
    private readonly IInstallationService _installationService;
    private readonly IEncryptionManager _encryptionManager;
    /// <summary>
    /// Calling the factory yields a repository instance; OnKeyChanged disposes each one it creates
    /// with a using declaration.
    /// </summary>
    private readonly Func<Interoperability.Base.Repository.IDataEntityRepository<Interoperability.Domains.DataAccess.Model.DatabaseBackupTask, long>> _databaseBackupTaskRepositoryFactory;
    private readonly Interoperability.Domains.FolderBackup.Service.IActivityAutomatizationManager _folderActivityAutomatizationManager;
    private readonly Interoperability.Domains.DatabaseBackup.Service.IActivityAutomatizationManager _databaseBackupActivityAutomatizationManager;

    public InitializationService(ILifetimeScope lifetimeScope,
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
                                 IInstallationService installationService,
                                 IEncryptionManager encryptionManager,
                                 Func<Interoperability.Base.Repository.IDataEntityRepository<Interoperability.Domains.DataAccess.Model.DatabaseBackupTask, long>> databaseBackupTaskRepositoryFactory)
        : base(lifetimeScope)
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
        _encryptionManager = encryptionManager;
        _databaseBackupTaskRepositoryFactory = databaseBackupTaskRepositoryFactory;
    }

    public async Task<IServiceResponse<bool>> InitializeAsync(IServiceRequest<InitializationContext> request)
    {
        // The order matters because later steps read runtime state set by earlier ones.
        // EnsureInstallationAsync checks the cloud and authentication status refreshed just before
        // it, and EnsureRuntimeAsync reads ActiveInstallation. The first step that throws ends the
        // chain, and none of the later steps run.
        return await TryServiceResponseAsync(async () =>
        {
            (await EnsureWorkspaceAsync(request)).ThrowIfFailedOrNot(true, "App core initialization failed.");
            (await EnsureLocalDatabaseAsync(request)).ThrowIfFailedOrNot(true, "App core initialization failed.");
            (await EnsureCloudServiceAccessAsync(request)).ThrowIfFailedOrNot(true, "App core initialization failed.");
            (await EnsureAuthenticationAsync(request)).ThrowIfFailedOrNot(true, "App core initialization failed.");
            (await EnsureInstallationAsync(request)).ThrowIfFailedOrNot(true, "App core initialization failed.");
            (await EnsureConfigurationAsync(request)).ThrowIfFailedOrNot(true, "App core initialization failed.");
            (await EnsureRuntimeAsync(request)).ThrowIfFailedOrNot(true, "App core initialization failed.");
            (await EnsureModulesAsync(request)).ThrowIfFailedOrNot(true, "App core initialization failed.");
            Logger.LogDebug("App core initialization is successful.");
            // Automatization is only considered once every core step has passed. An exception
            // thrown by StartAutomatizationActivityManagerAsync escapes this lambda, so the method
            // does not reach its true result.
            if (await EnsureAutomatizationActivityExecution())
            {
                await StartAutomatizationActivityManagerAsync(request);
            }

            return true;
        });
    }
    /// <summary>
    /// Returns false rather than throwing on every problem: the file is missing from both folders,
    /// the copy or read fails, the JSON is invalid, or it deserializes to null, which throws when
    /// the flag is read and is caught.
    /// </summary>
    public async Task<bool> EnsureAutomatizationActivityExecution()
    {
        try
        {
            var configPath = Path.Join(IRuntimeInfo.WorkspacePathS, "appconfig.json");
            if (!System.IO.File.Exists(configPath))
            {
                var sourcePath = Path.Join(IRuntimeInfo.ExecutionPathS, "appconfig.json");
                if (!System.IO.File.Exists(sourcePath)) return false;
                // The copy is a side effect that persists: later reads and the save in
                // SaveAutomatizationConfigFile all use the workspace copy, not the one in the
                // execution folder.
                System.IO.File.Copy(sourcePath, configPath, overwrite: true);
                Logger.LogDebug("Automatization config copied from execution path to workspace: '{WorkspacePath}'", configPath);
            }

            var json = await System.IO.File.ReadAllTextAsync(configPath);
            var config = JsonConvert.DeserializeObject<AutomatizationActivityConfig>(json);
            return config.RunwithAutomatizatiedConfigFile;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to load automatization activity config from workspace path");
            return false;
        }
    }

    public async Task StartAutomatizationActivityManagerAsync(IServiceRequest<InitializationContext> request)
    {

        try
        {
            // The file is read again here because this read stores the result in _appconfig. The
            // read in EnsureAutomatizationActivityExecution only kept a local copy to check the
            // flag.
            if (!ReadAutomazitationConfigFile())
                throw new Exception("Automatization activity config file reading failed!");

            // Because of short-circuit evaluation, authentication is only attempted when the
            // runtime is not already authenticated.
            if (Context.Runtime.AuthenticationStatus != CloudServiceAuthenticationStatus.Authenticated && !await AuthenticateUserAsync(request))
                throw new Exception("Automatization activity user authentication failed!");

            // Likewise, an installation is only activated when none is active; if one exists, the
            // activation helper is skipped.
            if (Context.Runtime.ActiveInstallation == null && !await ActivateUserInstallationAsync())
                throw new Exception("Automatization activity user installation failed!");

            
            // Each manager receives the same list from the config twice: first a check call, then
            // the call that adds or automatizes the entries. The folder work runs before the
            // database backup task work.
            await _folderActivityAutomatizationManager.CkeckMonitoredFoldersAsync(_appconfig.Folders);
            await _folderActivityAutomatizationManager.AddMonitoredFoldersAsync(_appconfig.Folders);
            await _databaseBackupActivityAutomatizationManager.CheckDeletedDatabaseBackupTaskAsync(_appconfig.DatabaseBackupTasks);
            await _databaseBackupActivityAutomatizationManager.AutomatizateDatabaseBackupTasks(_appconfig.DatabaseBackupTasks);

            // Writes _appconfig back to the workspace file, so the file reflects the in-memory
            // object as it stands after the manager calls.
            if (!SaveAutomatizationConfigFile())
                throw new Exception("Authorization config file save failed!");
            
        }
        catch (Exception ex)
        {
            // Every failure in this method, including null-reference errors from an incomplete
            // config, is rethrown as a component exception. Only the inner exception's message is
            // carried over into its text.
            throw Context.MessageFactory.CreateComponentException(this, $"StartActivityAutomatizationManagerAsync failed! ex : {ex.Message}");
        }
    }


    /// <summary>
    /// The work inside is synchronous and is wrapped as a task only to fit the async interface.
    /// </summary>
    public async Task<IServiceResponse<bool>> EnsureWorkspaceAsync(IServiceRequest request)
    {
        return await TryServiceResponse(() =>
        {
            var targetPath = Context.Runtime.WorkspacePath;
            var result = false;
            try
            {
                // Directory.Exists short-circuits the expression, so CreateFolder is only called
                // when the folder is missing.
                result = Directory.Exists(targetPath) || Context.Runtime.CreateFolder(targetPath, "Workspace");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Workspace directory verification failed! Retrying..");
                // This is a single retry of the same check. If it throws again, the exception
                // leaves the catch block and is handled by TryServiceResponse.
                result = Directory.Exists(targetPath) || Context.Runtime.CreateFolder(targetPath, "Workspace");
            }

            return result;
        }).AsTaskResult();
    }

    public async Task<IServiceResponse<bool>> EnsureLocalDatabaseAsync(IServiceRequest request)
    {
        return await _dataAccessService.EnsureDatabaseAsync(request);
    }



    public async Task<IServiceResponse<bool>> EnsureInstallationAsync(IServiceRequest request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            (await _statusManager.RefreshInstallationStatusAsync(true)).ThrowIf(false, "Couldn't get the installation status!");

            // The handler is registered before the key recovery call below, so it is already in
            // place for any key change raised during that call.
            _keyManager.SetKeyChangedHandler(OnKeyChanged);

            if (Context.Runtime.ActiveInstallation == null)
            {
                Logger.LogWarning("No active installation found!");
            }
            else if (Context.Runtime.CloudServiceStatus == CloudServiceStatus.Online && Context.Runtime.AuthenticationStatus == CloudServiceAuthenticationStatus.Authenticated)
            {
                // Key recovery or registration is attempted only when an installation exists, the
                // cloud service is online and the user is authenticated. In every other branch,
                // HasEncryptionKey keeps its previous value.
                Context.Runtime.HasEncryptionKey = await _keyManager.RecoverOrRegisterKeyAsync();
            }
            else
            {
                Logger.LogWarning("Sensitive data encryption functionality is disabled as the encryption key is not present!");
            }

            // The step fails in only one case: there is an active installation, the user is
            // authenticated, and HasEncryptionKey is false. For example, with no installation the
            // result is true; with an installation but no authentication it is also true; with
            // both present and no key it is false, and InitializeAsync stops here.
            return Context.Runtime.ActiveInstallation == null ||
                   Context.Runtime.AuthenticationStatus != CloudServiceAuthenticationStatus.Authenticated ||
                   Context.Runtime.HasEncryptionKey;
        });
    }

    /// <summary>
    /// Runs when the key manager reports a changed key. The encryption manager is reset first, then
    /// the Password column is set to NULL on every DatabaseBackupTask row, and finally the current
    /// configuration is saved.
    /// </summary>
    private async Task OnKeyChanged()
    {
        _encryptionManager.Reset();
        using var repo = _databaseBackupTaskRepositoryFactory();
        await repo.ExecuteSqlCommandAsync("UPDATE DatabaseBackupTask SET Password = NULL");
        await _configurationManager.SaveCurrentConfigurationAsync();
        Logger.LogInformation("Encryption key changed. Database backup task passwords have been cleared.");
    }


    public async Task<IServiceResponse<bool>> EnsureCloudServiceAccessAsync(IServiceRequest request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            try
            {
                // Any exception from the refresh is swallowed. The decision below then uses
                // whatever CloudServiceStatus the runtime already holds.
                await _statusManager.RefreshCloudServiceStatusAsync(true);
            }
            catch
            { }

            if (Context.Runtime.CloudServiceStatus == CloudServiceStatus.Online)
            {
                // The communication service is only started when the cloud service is online.
                await _communicationService.StartAsync(Context.MessageFactory.CreateServiceRequest(this));
            }
            else
            {
                Logger.LogWarning("Cloud service is not accessible!");
            }

            // The step always succeeds, so an unreachable cloud service does not stop
            // initialization.
            return true;
        });
    }

    public async Task<IServiceResponse<bool>> EnsureAuthenticationAsync(IServiceRequest request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            (await _statusManager.RefreshAuthenticationStatusAsync()).ThrowIf(false, "Couldn't get the installation status!");

            // A missing authentication is only logged; the step still returns true, so
            // initialization continues unauthenticated.
            if (Context.Runtime.AuthenticationStatus != CloudServiceAuthenticationStatus.Authenticated)
            {
                Logger.LogWarning("No authentication data found!");
            }

            return true;
        });
    }

    public async Task<IServiceResponse<bool>> EnsureConfigurationAsync(IServiceRequest request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            (await _configurationManager.RefreshConfigurationAsync()).ThrowIfNot(true, "Configuration refresh failed!");

            return true;
        });
    }

    public async Task<IServiceResponse<bool>> EnsureRuntimeAsync(IServiceRequest request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var validationResult = "OK";
            // The results of these three status refreshes are not checked, so a failed refresh
            // does not stop this step.
            await _statusManager.RefreshLicenseStatusAsync(true);
            await _statusManager.RefreshQuotaStatusAsync(true);
            await _statusManager.RefreshResourceStatusAsync();

            // When the account policy forbids email backup, the client policy's intervention flag
            // is forced to false, keeping the two policies consistent.
            if (!Context.Configuration.AccountPolicy.AllowEmailBackup)
            {
                Context.Configuration.ClientPolicy.Update(this, existingPolicy =>
                {
                    existingPolicy.AllowEmailBackupIntervention = false;
                }, out _);
            }

            // The user interface is locked only when protection is enabled and a non-blank
            // password is set; protection without a password leaves it unlocked.
            Context.Runtime.IsUserInterfaceLocked = Context.Configuration.AccountPolicy.UserInterfaceProtection && !string.IsNullOrWhiteSpace(Context.Configuration.AccountPolicy.UserInterfacePassword);
            // Falls back to Environment.UserName when there is no installation or its local user
            // name is null, empty or whitespace.
            Context.Runtime.CurrentOsUser = string.IsNullOrWhiteSpace(Context.Runtime.ActiveInstallation?.LocalUserName) ? Environment.UserName : Context.Runtime.ActiveInstallation.LocalUserName;

            // Without an installation, the licensing data available for a query with null
            // arguments is fetched. Only entries that pass IsValid are added to the runtime's
            // licensing status.
            if (Context.Runtime.ActiveInstallation == null)
            {
                var licensingQuery = _commonContext.MessageFactory.CreateLicensingQuery(null, null, null);
                var licensingQueryRequest = _commonContext.MessageFactory.CreateServiceRequest(this, licensingQuery);
                var availableLicensing = await _externalLicenseService.GetAvailableLicensingDataAsync(licensingQueryRequest);
                availableLicensing.ThrowIfFailed("Invalid response!");

                foreach (var licensing in availableLicensing.Data)
                {
                    if (licensing.IsValid(out _))
                    {
                        Context.Runtime.LicensingStatus.Add(licensing);
                    }
                }
            }
            else if (Context.Runtime.GetInitConfigEntryValue("InstallerUser") != null)
            {
                await _installationService.PerformFullAutomaticInstallationIfPossibleAsync(request.Reuse(new AutoInstallationRequestData() { Type = FullInstallationExecutionType.Standart }));
            }

            (Context.Runtime?.Validate(out validationResult) ?? false).ThrowIf(false, validationResult);

            return true;
        });
    }

    public async Task<IServiceResponse<bool>> EnsureModulesAsync(IServiceRequest request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            // Modules must load before they are initialized, and either failure throws a component
            // exception that fails the step.
            if (!_moduleManager.LoadModules())
            {
                throw Context.MessageFactory.CreateComponentException(this, "Module load failed!");
            }

            if (!await _moduleManager.InitializeModulesAsync())
            {
                throw Context.MessageFactory.CreateComponentException(this, "Module initialization failed!");
            }

            return true;
        });
    }

    /// <summary>
    /// Copies the file from the execution folder only when the workspace copy is missing. If
    /// neither exists, ReadAllText throws and the method returns false. Valid JSON that is the
    /// literal null leaves _appconfig null while still returning true.
    /// </summary>
    private bool ReadAutomazitationConfigFile()
    {
        try
        {
            var configPath = Path.Join(Interoperability.Domains.Common.IRuntimeInfo.WorkspacePathS, "appconfig.json");
            if (!System.IO.File.Exists(configPath))
            {
                var sourcePath = Path.Join(Interoperability.Domains.Common.IRuntimeInfo.ExecutionPathS, "appconfig.json");
                if (System.IO.File.Exists(sourcePath))
                {
                    System.IO.File.Copy(sourcePath, configPath, overwrite: true);
                }
            }

            var text = System.IO.File.ReadAllText(configPath);
            _appconfig = JsonConvert.DeserializeObject<AutomatizationActivityConfig>(text);

            return true;
        }
        catch (Exception)
        {
            return false;
        }

    }
    /// <summary>
    /// Overwrites the workspace appconfig.json with indented JSON of _appconfig. Any I/O or
    /// serialization error yields false.
    /// </summary>
    private bool SaveAutomatizationConfigFile()
    {
        try
        {
            var path = Path.Join(Interoperability.Domains.Common.IRuntimeInfo.WorkspacePathS, "appconfig.json");
            var json = JsonConvert.SerializeObject(_appconfig, Formatting.Indented);
            System.IO.File.WriteAllText(path, json);
            return true;
        }
        catch (Exception)
        {
            return false;
        }

    }
    private async Task<bool> AuthenticateUserAsync(IServiceRequest request)
    {


        // An email containing the text @USERNAME is treated as an unfilled config, so no
        // authentication request is sent. A null User or Email throws here, and
        // StartAutomatizationActivityManagerAsync reports that as a failure.
        if (_appconfig.User.Email.Contains("@USERNAME"))
            return false;

        var serviceRequest = _runtimeService.Context.MessageFactory.CreateServiceRequest(request, _appconfig.User);
        var result = await _runtimeService.AuthenticateAsync(serviceRequest);
        // Both conditions are needed: the service call must succeed, and the returned result code
        // must be Success.
        return result.IsSuccessful && result.Data.ResultCode == AuthenticationResult.Success;
    }

    private async Task<bool> ActivateUserInstallationAsync()
    {
        // The request always describes a from-scratch installation on the current platform, with
        // an empty local user name, no overwriting of existing files, and no save-as folder.
        var requestDto = new AutomazitationInstallationRequestDto()
        {
            InstallationType = InstallationType.FromScratch,
            LocalUserName = "",
            Platform = Context.Runtime.CurrentPlatform,
            OverwriteExistingFiles = false,
            SaveAsFolder = null
        };

        // The DTO is mapped to the data-access Installation entity with the installation context's
        // mapper, and that entity is sent as the request data.
        var installationData = _installationService.Context.Mapper.Map<Interoperability.Domains.DataAccess.Model.Installation>(requestDto);

        var request = _installationService.Context.MessageFactory.CreateServiceRequest(this, installationData, cancellationToken: default);
        (await _installationService.SetActiveInstallationAsync(request)).ThrowIfFailedOrNot(true, "Invalid response!");

        // Success is judged by the installation status after the call, not only by the response:
        // it is refreshed from the installation now active.
        await _statusManager.RefreshInstallationStatusAsync();
        return Context.Runtime.InstallationStatus == InstallationStatus.Ok;
    }
}
