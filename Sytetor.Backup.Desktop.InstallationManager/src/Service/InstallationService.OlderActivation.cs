/*
 * Runs the activation, log-in, log-out and deletion of installations, working across the cloud
 * installation API, the local installation repository, the runtime context and the cleaner
 * service. Activation checks the request and context, registers the installation with the cloud to
 * obtain its cloud id, creates or updates the local record, activates it in the runtime and then
 * starts a database backup event. Log-in and log-out reload the record named by the configured
 * active installation id, save it and set it as the runtime's active installation. Deletion runs
 * cleaner steps chosen by repository mode and by whether the target is active, and removes the
 * local record only when every step reports success.
 */
using Autofac.Core;
using Sytetor.Backup.Desktop.ApiClient.InstallationApiClient;
using Sytetor.Backup.Desktop.InstallationManager.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.ServiceConnection;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.BackupInterpreter.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Migration;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Base.CustomException;

namespace Sytetor.Backup.Desktop.InstallationManager.Service;

public partial class InstallationService : ServiceBase<IInstallationContext>, IInstallationService
{
    public async Task<bool> ActivateInstallationAsync(IServiceRequest<Installation> request)
    {
        ValidateInstallationRequest(request);
        // Raised only after validation passes, so a rejected request never leaves the shared flag
        // set.
        _isInstallationInProgress = true;
        try
        {
        // Both guards run before any cloud call: a second activation while one is active, or an
        // unauthenticated session, throws without touching cloud or repository.
        Context.Runtime.ActiveInstallation.ThrowIfNotNull("Active installation is already set!");
        (Context.Runtime.AuthenticationStatus == CloudServiceAuthenticationStatus.Unauthenticated).ThrowIf(true, "Login required!");
        var installationsTask = await GetInstallationsAsync(request.Reuse(request.Data, this));
        // Reuses the cloud id of the existing installation when one is listed (the list offers it
        // as a reinstall); zero means none was found and a new cloud record is expected.
        request.Data.CloudId = installationsTask.Data.FirstOrDefault(item => item.InstallationType == InstallationType.Reinstall)?.CloudId ?? 0;

        // A MainPc installation starts as InDevelopment; every other type starts as Pending.
        request.Data.InstallationStatus = request.Data.InstallationType == InstallationType.MainPc ? InstallationStatus.InDevelopment : InstallationStatus.Pending;

        if (request.Data.CloudId != 0)
        {
            // When a reinstall id was found, the cloud must still return that installation, or
            // activation throws before anything is reported.
            var installationIdTask = await _installationApiClient.GetInstallationAsync(request.Data.CloudId);
            installationIdTask.ThrowIfNull("Installation Id is invalid!");
        }

        var installationTask = await _installationApiClient.ReportInstallationAsync(request.Data);
        installationTask.ThrowIfNull("Couldn't get installation id from cloud service!");
        // The id returned by the cloud replaces CloudId, so a new installation whose CloudId was 0
        // leaves this step carrying the cloud-assigned id.
        request.Data.CloudId = installationTask.Id;

        var currInstallation = await _installationRepository.FirstOrDefaultAsync(item => item.CloudId == request.Data.CloudId);
        // With no local record for that cloud id, the request's own installation object becomes
        // the record that is persisted.
        currInstallation = currInstallation ?? request.Data;
        // The current account user is filled in only when the record has no user.
        currInstallation.User ??= Context.Runtime.CurrentAccountUser;
        if (request.Data.InstallationType == InstallationType.MainPc)
        {
            // For a MainPc installation, the requested folders are kept in the runtime for
            // reinstallation.
            Context.Runtime.ReInstallFolders = request.Data.Folders;
        }

        // An Id of 0 marks a record not yet stored, so it is created; a loaded record is updated
        // instead.
        if (currInstallation.Id == 0)
        {
            currInstallation = await _installationRepository.CreateAsync(currInstallation);
        }
        else
        {
            currInstallation = await _installationRepository.UpdateAsync(currInstallation);
        }

        var activateInstallationTask = await _runtimeService.ActivateInstallationAsync(request);
        activateInstallationTask.ThrowIfFailedOrNot(true, "Couldn't activate selected installation!");
        }
        finally
        {
            // The in-progress flag is cleared after runtime activation, or when any earlier
            // step throws.
            _isInstallationInProgress = false;
        }
        // Runs outside the try block, so the backup event starts only after runtime activation
        // succeeded and the in-progress flag was lowered.
        var startEventTask = await _databaseBackupService.StartEventAsync(request);

        return true;
    }

    public async Task<bool> LogInAsync(IServiceRequest<string> request)
    {
        ValidateInstallationRequest(request);
        // The record is found by the active installation id held in the client policy, not by
        // anything in the request.
        var activeInstallation = await _installationRepository.FirstOrDefaultAsync(installation => installation.Id == Context.Configuration.ClientPolicy.ActiveInstallationId);
        activeInstallation.ThrowIfNull("No active installation found!");
        activeInstallation.LocalUserName = request.Data;
        var updateInstallationTask = await UpdateInstallationAsync(request.Reuse(activeInstallation, this));
        updateInstallationTask.ThrowIfFailedOrNot(true, "Unable to save the installation!");
        Context.Runtime.ActiveInstallation = activeInstallation;
        // A null, empty or whitespace local user name falls back to the operating system's current
        // user name.
        Context.Runtime.CurrentOsUser = !string.IsNullOrWhiteSpace(activeInstallation.LocalUserName) ? activeInstallation.LocalUserName : Environment.UserName;
        return true;
    }

    public async Task<bool> LogOutAsync(IServiceRequest<Installation> request)
    {
        ValidateInstallationRequest(request);
        var activeInstallation = await _installationRepository.FirstOrDefaultAsync(installation => installation.Id == Context.Configuration.ClientPolicy.ActiveInstallationId);
        activeInstallation.ThrowIfNull("No active installation found!");
        // The record saved is the one loaded from the repository, not the request's Installation
        // data.
        var updateInstallationTask = await UpdateInstallationAsync(request.Reuse(activeInstallation, this));
        updateInstallationTask.ThrowIfFailedOrNot(true, "Unable to save the installation!");
        Context.Runtime.ActiveInstallation = activeInstallation;
        return true;
    }

    public async Task<bool> DeleteInstallationAsync(IServiceRequest<InstallationDeleteOptions> request)
    {
        ValidateInstallationRequest(request);
        var installationDataAccess = Context.Configuration.Two<IDataAccess>();
        var currInstallation = await _installationRepository.FirstOrDefaultAsync(item => item.CloudId == request.Data.Installation.CloudId);
        currInstallation.ThrowIfNull("No installation found!");
        // Each flag starts true, so a cleanup step that is skipped counts as successful in the
        // final check.
        bool deleteBackupInstallationToolManagerFoldersTask = true,
            deleteBackupSchedulerAppTask = true,
            deleteBackupWatcherAppTask = true,
            deleteRestoreSchedulerAppTask = true,
            deleteRestoreWatcherAppTask = true,
            deleteSourceFoldersTask = true;
        // App and tool-manager folder cleanup runs when the data access settings enable an
        // installation-independent repository, or when the target is the active installation. With
        // no active installation, the null-conditional comparison is false.
        if (installationDataAccess.EnableInstallationIndependentRepository ||
            request.Data.Installation.CloudId == Context.Runtime.ActiveInstallation?.CloudId)
        {
            deleteBackupInstallationToolManagerFoldersTask = await _cleanerService.CleanBackupInstallationToolManagerFoldersAsync(request.Reuse(request.Data.Installation, this));
            deleteBackupSchedulerAppTask = await _cleanerService.CleanBackupSchedulerAppAsync(request.Reuse(request.Data.Installation, this));
            deleteBackupWatcherAppTask = await _cleanerService.CleanBackupWatcherAppAsync(request.Reuse(request.Data.Installation, this));
            deleteRestoreSchedulerAppTask = await _cleanerService.CleanRestoreSchedulerAppAsync(request.Reuse(request.Data.Installation, this));
            deleteRestoreWatcherAppTask = await _cleanerService.CleanRestoreWatcherAppAsync(request.Reuse(request.Data.Installation, this));
        }
        // Source folders are removed only when the caller asked for it and the target is the
        // active installation.
        if (request.Data.DeleteSourceFolders &&
            request.Data.Installation.CloudId == Context.Runtime.ActiveInstallation?.CloudId)
        {
            deleteSourceFoldersTask = await _cleanerService.CleanSourceFoldersAsync(request.Reuse(request.Data.Installation, this));
        }

        // The repository schema cleanup runs on every deletion that gets past the lookup,
        // whichever branches above ran.
        bool deleteRepositorySchemaTask = await _cleanerService.CleanRepositorySchemaAsync(request.Reuse(request.Data.Installation, this));

        // Any single failed step returns false and leaves the local installation record in place.
        if (!deleteRepositorySchemaTask || !deleteBackupInstallationToolManagerFoldersTask || !deleteBackupSchedulerAppTask ||
            !deleteBackupWatcherAppTask || !deleteRestoreSchedulerAppTask || !deleteRestoreWatcherAppTask || !deleteSourceFoldersTask)
            return false;

        await _installationRepository.DeleteAsync(currInstallation);
        return true;
    }
}
