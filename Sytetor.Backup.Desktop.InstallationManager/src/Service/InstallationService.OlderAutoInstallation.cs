/*
 * Chooses one interactive Windows user and prepares the backup client for them. It first drops the
 * built-in service accounts and a single excluded account name. When the request type is
 * WithAuthentication, it may then sign that user in and activate a new installation. After that,
 * for every request type, it makes sure a known-folder profile exists for the user. The method
 * returns false only when no suitable user is found. Failed authentication, activation or profile
 * creation results go through the ThrowIfFailed helpers rather than becoming a false return. The
 * finally block clears the shared _isInstallationInProgress field on every exit path.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Command;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Base.Validation;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Enums;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Interop;
using Sytetor.Backup.Desktop.Interoperability.Domains.Interop.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Rest.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Utility;

namespace Sytetor.Backup.Desktop.InstallationManager.Service;
public partial class InstallationService : ServiceBase<IInstallationContext>, IInstallationService
{
    public async Task<bool> AutoInstallationAsync(IServiceRequest<AutoInstallationRequestData> request)
    {
        try
        {
            // Accounts whose names appear in this list are passed as exclusions, so the service
            // accounts are not picked as the target user.
            var users = OsEnvironment
                .DetectCandidateCurrentUsers(new[] { "SYSTEM",
                                             "LOCAL SERVICE",
                                             "NETWORK SERVICE",
                                             "NT AUTHORITY\\SYSTEM",
                                             "NT AUTHORITY\\LOCAL SERVICE",
                                             "NT AUTHORITY\\NETWORK SERVICE" })
                .ToList();

            // Zero candidates give an empty name and one candidate is taken as is. With several
            // candidates, the init config entry InstallerUser must exactly equal one of them. For
            // example, with "CORP\a" and "CORP\b" and InstallerUser "CORP\b", the result is
            // "CORP\b". If the entry is missing or matches no candidate, the name is empty.
            var username = users.Count switch
            {
                < 1 => string.Empty,
                > 1 => Context.Runtime.GetInitConfigEntryValue("InstallerUser") is { } installerUser
                        ? (users.FirstOrDefault(user => user == installerUser) ?? string.Empty)
                        : string.Empty,
                _ => users.First()
            };
            // An empty or whitespace name stops the sequence before any authentication,
            // installation or profile work runs.
            if (string.IsNullOrWhiteSpace(username))
            {
                Logger.LogDebug("Quitting the {faiRequestTypeName} sequence. No suitable user was detected!",
                                request.Data.TypeName);
                return false;
            }
            // Compares both the whole name and the segment after the first backslash, trimmed and
            // lower-cased. So "ortak.hesab" and "CORP\Ortak.Hesab" are both rejected. For "A\B\C",
            // only "B" is compared.
            if (username?.Trim().ToLowerInvariant() == "ortak.hesab" ||
                (username?.Contains('\\') == true && username.Split('\\')[1]?.Trim().ToLower() == "ortak.hesab"))
            {
                Logger.LogDebug("Quitting the {faiRequestTypeName} sequence. Detected user was not suitable: {UserName}",
                                request.Data.TypeName,
                                username);
                return false;
            }

            Logger.LogDebug("The {faiRequestTypeName} sequence is being executed for user: {UserName}",
                            request.Data.TypeName,
                            username);
            // Only this request type runs the sign-in and activation stage. Other types go
            // straight to the known-profile stage.
            if (request.Data.Type == FullInstallationExecutionType.WithAuthentication)
            {
                // Sign-in happens only while logged out. The name is split at the first backslash:
                // "CORP\jdoe" gives IndexOf 4, so DomainName is "CORP" and UserName is "jdoe". For
                // "jdoe", IndexOf is -1, so Math.Max yields 0, DomainName is empty and UserName
                // starts at index 0, giving "jdoe".
                if (Context.Runtime.Application.Status == ApplicationStatus.LoggedOut)
                {
                    (await AuthenticateByAutoInstallationTokenAsync(
                        request.Reuse(
                            new AutoInstallationRequestData
                            {
                                DomainName = username[..Math.Max(username.IndexOf("\\"), 0)],
                                UserName = username[(username.IndexOf("\\") + 1)..],
                            },
                            this)))
                            .ThrowIfFailedOrNot(true, $"Authentication part of {request.Data.TypeName} sequence was failed!");
                    Logger.LogDebug("The {faiRequestTypeName} sequence has authenticated the user: {UserName}",
                                    request.Data.TypeName,
                                    username);
                }
                // Activation is attempted only when the runtime reports no Active installation.
                if (Context.Runtime.InstallationStatus != InstallationStatus.Active)
                {
                    // The reinstall service is resolved from the service scope on first use and
                    // kept in the field for later calls.
                    _reinstallService ??= Context.Services.ServiceScope.Resolve<IReinstallService>();
                    var existingFolders = await _reinstallService.GetFoldersExistInTheCloudAsync(request);
                    // A null result, null data or an empty sequence all count as zero cloud
                    // folders. Only then is a TalvoVelup installation set active. Its result is
                    // passed to ThrowIfFailedOrNot with true.
                    if ((existingFolders?.Data?.Count() ?? 0) == 0)
                    {
                        (await SetActiveInstallationAsync(
                            request.Reuse(
                                new Installation
                                {
                                    InstallationType = InstallationType.TalvoVelup,
                                },
                                this)))
                                .ThrowIfFailedOrNot(true,
                                                    $"Installation part of full-auto-installation sequence was failed!");
                        Logger.LogDebug("The {faiRequestTypeName} is completed for user: {UserName}",
                                        request.Data.TypeName,
                                        username);
                    }
                    else
                    {
                        // When folders already exist in the cloud, no installation is created here
                        // and the method continues to the profile stage.
                        Logger.LogDebug("Skipping the {faiRequestTypeName} sequence for user: {UserName}, Case: The user has monitored folders in the cloud, so the user is expected to perform the installation process via the user interface.",
                                        request.Data.TypeName,
                                        username);
                    }
                }
                else
                {
                    Logger.LogDebug("Skipping the {faiRequestTypeName} sequence for user: {UserName}, Case: An active installations already exists.",
                                    request.Data.TypeName,
                                    username);
                }
            }

            // This profile stage runs whatever the request type and whatever the outcome of the
            // installation branch.
            var profileListResult = await _runtimeService.GetKnownUserProfilesAsync(request);
            // A failed profile lookup only logs a warning. No profile is created, and the method
            // still ends by returning true. An existing profile is matched on the segment after
            // the last backslash only, so "CORP\jdoe" matches a profile named "jdoe" whatever its
            // domain.
            if (!profileListResult.IsSuccessful)
            {
                Logger.LogWarning("Exiting known user profile retrival failed!");
            }
            else if (profileListResult.Data.FirstOrDefault(knownProfile => knownProfile.UserName == username.Split('\\').Last())
                        is { } knownProfile)
            {
                Logger.LogDebug("The {faiRequestTypeName} sequence skipping known folder profile creation for user: {UserName}, Case: A known user profile is already exists:\n{KnownUserProfile}",
                                request.Data.TypeName,
                                username,
                                knownProfile);
            }
            else
            {
                Logger.LogDebug("The {faiRequestTypeName} sequence is creating known folder profile for user: {UserName}",
                                request.Data.TypeName,
                                username);
                // Both domain fields take the segment before the first backslash. For a name
                // without a backslash, that segment is the whole name, so "jdoe" gives UserDomain
                // "jdoe" and UserName "jdoe". The folder paths are looked up for the full name,
                // domain included.
                knownProfile = new()
                {
                    UserDnsDomain = username.Split('\\')[0],
                    UserDomain = username.Split('\\')[0],
                    UserName = username.Split('\\').Last(),
                    DesktopPath = OsEnvironment.GetFolderPath(username, Environment.SpecialFolder.Desktop),
                    DocumentsPath = OsEnvironment.GetFolderPath(username, Environment.SpecialFolder.MyDocuments),
                    ImagesPath = OsEnvironment.GetFolderPath(username, Environment.SpecialFolder.MyPictures),
                    VideosPath = OsEnvironment.GetFolderPath(username, Environment.SpecialFolder.MyVideos),
                    MusicPath = OsEnvironment.GetFolderPath(username, Environment.SpecialFolder.MyMusic),
                };
                // The profile is sent in a new request built by the runtime service's message
                // factory, not by reusing the incoming request.
                var creationResult = await _runtimeService
                        .CreateOrUpdateKnownUserProfileAsync(_runtimeService.Context
                                                                .MessageFactory
                                                                .CreateServiceRequest(this,
                                                                                      knownProfile));
                // A failed or null creation result goes through ThrowIfFailedOrNull with this
                // message, and the success log below follows that check.
                creationResult.ThrowIfFailedOrNull($"The {request.Data.TypeName} sequence couldn't create known user!");
                Logger.LogDebug("The {faiRequestTypeName} sequence successfully created known folder profile for user: {UserName}, Profile:\n{KnownUserProfile}",
                                request.Data.TypeName,
                                username,
                                knownProfile);
            }

            // Bitirir
            Logger.LogDebug("The {faiRequestTypeName} sequence completed successfully for user: {UserName}",
                            request.Data.TypeName,
                            username);
            // True is also returned when the installation stage was skipped, either because an
            // installation was already active or because cloud folders existed.
            return true;
        }
        finally
        {
            // Runs after the early false returns, the success path and any exception, so the flag
            // never stays set after this method exits.
            _isInstallationInProgress = false;
        }
    }
}
