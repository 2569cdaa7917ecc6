/*
 * Runs an unattended installation on Windows when an auto-installation token is configured.
 * Starting the service launches a background loop. Once the process is not user-interactive, the
 * loop calls the full automatic installation routine until it reports success, then asks the
 * reinstall service to reinstall. That routine picks one logged-on user and authenticates with the
 * token when required. It creates a from-scratch installation unless one already exists or the
 * cloud already holds folders for the user, and finally makes sure a known user profile with that
 * user's special folder paths exists.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using System.Threading;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Utility;
using System.Runtime.InteropServices;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.InstallationManager.Service
{
    public partial class InstallationService : ServiceBase<IInstallationContext>, IInstallationService
    {
        readonly IDataEntityRepository<Installation, long> _installationRepository;
        readonly IDataEntityRepository<Interoperability.Domains.DataAccess.Model.Configuration, long> _configurationRepository;
        readonly IUsersApiClient _usersApiClient;
        readonly ILicenseApiClient _licenseApiClient;
        readonly IInstallationApiClient _installationApiClient;
        readonly IEncryptionManager _encryptionManager;
        readonly IRuntimeService _runtimeService;
        readonly ICommunicationService _communicationService;
        readonly IConfigurationService _configurationService;
        readonly IDatabaseBackupService _databaseBackupService;
        readonly IOrganizationApiClient _organizationApiClient;
        readonly IKeyManager _keyManager;
        /// <summary>
        /// Not injected; resolved from the service scope the first time no installation exists,
        /// then reused here and by the background loop after a successful run.
        /// </summary>
        IReinstallService _reinstallService;

        /// <summary>
        /// Cleared in the finally block of the automatic installation routine, whatever that
        /// routine's outcome.
        /// </summary>
        bool _isInstallationInProgress = false;
        bool _isInitializationInProgress = false;

        /// <summary>
        /// Background loop started by StartInternalAsync; its status is used both to refuse a
        /// second start and to compute the start result.
        /// </summary>
        Task _runtimeTask;

        /// <summary>
        /// Keeps each injected collaborator; the lifetime scope goes to the base class.
        /// </summary>
        public InstallationService(
            ILifetimeScope lifetimeScope,
            IDataEntityRepository<Installation, long> installationRepository,
            IDataEntityRepository<Interoperability.Domains.DataAccess.Model.Configuration, long> configurationRepository,
            IUsersApiClient usersApiClient,
            ILicenseApiClient licenseApiClient,
            IInstallationApiClient installationApiClient,
            IEncryptionManager encryptionManager,
            IRuntimeService runtimeService,
            ICommunicationService communicationService,
            IConfigurationService configurationService,
            IDatabaseBackupService databaseBackupService,
            IOrganizationApiClient organizationApiClient,
            IKeyManager keyManager) : base(lifetimeScope)
        {
            _installationRepository = installationRepository;
            _configurationRepository = configurationRepository;
            _usersApiClient = usersApiClient;
            _licenseApiClient = licenseApiClient;
            _installationApiClient = installationApiClient;
            _encryptionManager = encryptionManager;
            _runtimeService = runtimeService;
            _communicationService = communicationService;
            _configurationService = configurationService;
            _databaseBackupService = databaseBackupService;
            _organizationApiClient = organizationApiClient;
            _keyManager = keyManager;
        }
        protected override async Task<bool> StartInternalAsync(IServiceRequest request)
        {
            // A second start is rejected only while the component is marked Running and its loop
            // task is still in the Running state.
            if (Status == ComponentStatus.Running && _runtimeTask.Status == TaskStatus.Running)
            {
                throw Context.MessageFactory.CreateComponentException(this, "Service is already running!", default);
            }

            // Off Windows, or without an AutoInstallationToken init entry, start reports success
            // without launching the loop or setting Status.
            if (Context.Runtime.CurrentPlatform != Platform.Windows || string.IsNullOrWhiteSpace(Context.Runtime.GetInitConfigEntryValue("AutoInstallationToken")))
            {
                return true;
            }

            _runtimeTask = Task.Run(async () =>
            {
                // Waits 10 seconds before the first attempt, so the loop does not act immediately
                // at start-up.
                await Task.Delay(10000);
                while (true)
                {
                    // Attempts run only in a non-interactive process; in an interactive one the
                    // loop just polls once a second until that changes.
                    if (!Environment.UserInteractive)
                    {
                        var result = await PerformFullAutomaticInstallationIfPossibleAsync(request.Reuse(new AutoInstallationRequestData { Type = FullInstallationExecutionType.Standart }, this));
                        // Data is the bool returned by the routine's lambda, true only when the
                        // whole sequence reached its end without a quit or exception.
                        if (result.Data)
                        {
                            // After a successful automatic run the loop hands over to reinstall
                            // and ends; otherwise it retries every 30 seconds.
                            await _reinstallService.ReinstallAsync();
                            break;
                        }
                        await Task.Delay(30000);
                    }
                    else
                    {
                        await Task.Delay(1000);
                    }
                }
            }, CancellationTokenSource.Token);

            Status = ComponentStatus.Running;
            // Relies on the TaskStatus order: every state up to RanToCompletion counts as success,
            // so only Canceled or Faulted make start return false.
            return _runtimeTask.Status <= TaskStatus.RanToCompletion;
        }
        protected override Task<bool> StopInternalAsync(IServiceRequest request)
        {
            // Signals cancellation to the loop's token source; stopping itself always reports
            // success.
            CancellationTokenSource?.Cancel();
            return Task.FromResult(true);
        }

        public async Task<IServiceResponse<bool>> PerformFullAutomaticInstallationIfPossibleAsync(IServiceRequest<AutoInstallationRequestData> request)
        {
            // Exceptions thrown by the steps below, including the ThrowIfFailed checks, are
            // handled by TryServiceResponseAsync rather than escaping to the caller.
            return await TryServiceResponseAsync(async () =>
            {
                try
                {
                    // Service account names, with and without the NT AUTHORITY prefix, passed to
                    // user detection.
                    var systemAccounts = new string[] { "SYSTEM", "LOCAL SERVICE", "NETWORK SERVICE", "NT AUTHORITY\\SYSTEM", "NT AUTHORITY\\LOCAL SERVICE", "NT AUTHORITY\\NETWORK SERVICE" };

                    var users = OsEnvironment.DetectCandidateCurrentUsers(systemAccounts).ToList();
                    // Exactly one candidate is used directly. With several, the one equal to the
                    // InstallerUser init entry is chosen, or none if that entry is missing or
                    // matches nobody. With zero, none. For example, candidates "CORP\a" and
                    // "CORP\b" with InstallerUser "CORP\b" give "CORP\b".
                    string username = users.Count switch
                    {
                        >= 1 and <= 1 => users.First(),
                        > 1 => Context.Runtime.GetInitConfigEntryValue("InstallerUser") is not null ? users.FirstOrDefault(item => item == Context.Runtime.GetInitConfigEntryValue("InstallerUser")) ?? string.Empty : "",
                        _ => string.Empty,
                    };

                    if (string.IsNullOrWhiteSpace(username))
                    {
                        Logger.LogDebug("Quitting the {faiRequestTypeName} sequence. No suitable user was detected!", request.Data.TypeName);
                        return false;
                    }
                    else if (username?.Trim().ToLowerInvariant() is "ortak.hesab" || username.Contains('\\') && username.Split('\\')[1]?.Trim().ToLower() is "ortak.hesab")
                    {
                        Logger.LogDebug("Quitting the {faiRequestTypeName} sequence. Detected user was not suitable: {UserName}", request.Data.TypeName, username);
                        return false;
                    }
                    else
                    {
                        Logger.LogDebug("The {faiRequestTypeName} sequence is being executed for user: {UserName}", request.Data.TypeName, username);
                    }

                    // Authentication and installation run only for the Standart type; the
                    // known-profile step below runs for every type.
                    if (request.Data.Type == FullInstallationExecutionType.Standart)
                    {
                        if (Context.Runtime.Application.Status is ApplicationStatus.RequiresAuthentication)
                        {
                            // Splits the name at the first backslash. "CORP\alice" gives domain
                            // "CORP" and user "alice". A name without one gives IndexOf -1, so the
                            // domain slice has length Math.Max(-1, 0) = 0 and the user part starts
                            // at index 0, the whole name.
                            var authenticationResult = await AuthenticateByAutoInstallationTokenAsync(request.Reuse(new AutoInstallationRequestData { DomainName = username[..Math.Max(username.IndexOf("\\"), 0)], UserName = username[(username.IndexOf("\\") + 1)..] }, this));
                            authenticationResult.ThrowIfFailedOrNot(true, $"Authentication part of {request.Data.TypeName} sequence was failed!");
                            Logger.LogDebug("The {faiRequestTypeName} sequence has authenticated the user: {UserName}", request.Data.TypeName, username);
                        }

                        // Installation is attempted only when the runtime reports no installation;
                        // an existing one is left alone.
                        if (Context.Runtime.InstallationStatus is InstallationStatus.NoInstallation)
                        {
                            _reinstallService ??= Context.Services.ServiceScope.Resolve<IReinstallService>();

                            var foldersData = await _reinstallService.GetFoldersExistInTheCloudAsync(request);

                            // A null response, null data or an empty folder list all count as
                            // nothing in the cloud, which allows a from-scratch installation.
                            if (foldersData?.Data?.Count() is not > 0)
                            {
                                var installationResult = await SetActiveInstallationAsync(request.Reuse(new Installation { InstallationType = InstallationType.FromScratch }, this));
                                installationResult.ThrowIfFailedOrNot(true, "Installation part of full-auto-installation sequence was failed!");
                                Logger.LogDebug("The {faiRequestTypeName} is completed for user: {UserName}", request.Data.TypeName, username);
                            }
                            else
                            {
                                // The user interface is left to handle this case. The sequence
                                // still goes on to the profile step and returns true.
                                Logger.LogDebug("Skipping the {faiRequestTypeName} sequence for user: {UserName}, Case: The user has monitored folders in the cloud, so the user is expected to perform the installation process via the user interface.", request.Data.TypeName, username);
                            }
                        }
                        else
                        {
                            Logger.LogDebug("Skipping the {faiRequestTypeName} sequence for user: {UserName}, Case: An active installations already exists.", request.Data.TypeName, username);
                        }
                    }

                    // A failed profile lookup is only logged; the sequence still returns true.
                    var knownUserProfilesRetrievalResult = await _runtimeService.GetKnownUserProfilesAsync(request);
                    if (!knownUserProfilesRetrievalResult.IsSuccessful)
                    {
                        Logger.LogWarning("Exiting known user profile retrival failed!");
                    }
                    else
                    {
                        // Matches domain to the text before the first backslash and user name to
                        // the text after the last one, ignoring case. For "CORP\alice" that is
                        // CORP and alice; for "alice" both parts are "alice".
                        var knownUserProfile = knownUserProfilesRetrievalResult.Data.FirstOrDefault(item => item.UserDomain.Equals(username.Split('\\')[0], StringComparison.OrdinalIgnoreCase) && item.UserName.Equals(username.Split('\\').Last(), StringComparison.OrdinalIgnoreCase));

                        if (knownUserProfile is not null)
                        {
                            Logger.LogDebug("The {faiRequestTypeName} sequence skipping known folder profile creation for user: {UserName}, Case: A known user profile is already exists:\n{KnownUserProfile}", request.Data.TypeName, username, knownUserProfile);
                        }
                        else
                        {
                            Logger.LogDebug("The {faiRequestTypeName} sequence is creating known folder profile for user: {UserName}", request.Data.TypeName, username);
                            // A new profile uses the same split, with the DNS domain set equal to
                            // the domain. Each folder path is resolved for the detected user
                            // rather than for the process account.
                            knownUserProfile = new KnownUserProfile
                            {
                                UserDnsDomain = username.Split('\\')[0],
                                UserDomain = username.Split('\\')[0],
                                UserName = username.Split('\\').Last(),
                                DesktopPath = OsEnvironment.GetFolderPath(username, Environment.SpecialFolder.Desktop),
                                DocumentsPath = OsEnvironment.GetFolderPath(username, Environment.SpecialFolder.MyDocuments),
                                ImagesPath = OsEnvironment.GetFolderPath(username, Environment.SpecialFolder.MyPictures),
                                VideosPath = OsEnvironment.GetFolderPath(username, Environment.SpecialFolder.MyVideos),
                                MusicPath = OsEnvironment.GetFolderPath(username, Environment.SpecialFolder.MyMusic)
                            };
                            (await _runtimeService.CreateOrUpdateKnownUserProfileAsync(_runtimeService.Context.MessageFactory.CreateServiceRequest(this, knownUserProfile))).ThrowIfFailedOrNull($"The {request.Data.TypeName} sequence couldn't create known user!");
                            Logger.LogDebug("The {faiRequestTypeName} sequence successfully created known folder profile for user: {UserName}, Profile:\n{KnownUserProfile}", request.Data.TypeName, username, knownUserProfile);
                        }
                    }

                    // Reached only when no step threw or quit early. This is the sole path that
                    // returns true and ends the background loop.
                    Logger.LogDebug("The {faiRequestTypeName} sequence completed successfully for user: {UserName}", request.Data.TypeName, username);
                    return true;
                }
                finally
                {
                    // Runs on every exit path, including early returns and exceptions, before
                    // TryServiceResponseAsync builds the response.
                    _isInstallationInProgress = false;
                }
            });
        }
    }
}
