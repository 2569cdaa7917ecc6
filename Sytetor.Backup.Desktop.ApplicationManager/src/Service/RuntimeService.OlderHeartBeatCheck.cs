/*
 * Sends a heartbeat and brings local configuration and runtime state in line with the dates and
 * ids the heartbeat reports. A newer password date or username change date clears the stored
 * token, resets the login data and refreshes application status, then ends the check early.
 * Otherwise, each configuration category whose cloud date is newer than the local one is reapplied
 * from the cloud. Personal config flags can stop processing before management tasks, or replace
 * the heartbeat's tasks with a synthetic restart or log pull task. The task list is then passed
 * through the management service, and at most one task event is published.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.ApplicationManager.Exception;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.RemoteManagement;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.ServiceMap;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.HeartBeat;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Policy;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.ApplicationManager.Service;

public partial class RuntimeService : ServiceBase<IApplicationManagerContext>, IRuntimeService
{
    /// <summary>
    /// Returns false only when the heartbeat response is null; every other path that completes
    /// returns true, including the early exits after a credential change.
    /// </summary>
    private async Task<bool> CheckHeartBeatAndApplyChangesAsync()
    {
        HeartBeatSendResponseInfo response = await _statusManager.SendHeartBeatAsync(false);
        if (response is not null)
        {
            // The stored token configuration's UpdateDate is the local reference point for
            // detecting a password change made elsewhere.
            IServiceResponse<TokenConfiguration> tokenConfigurationResponse = await _configurationService.GetConfigurationAsync<TokenConfiguration>(Context.MessageFactory
                .CreateServiceRequest(this));

            TokenConfiguration tokenConfig = tokenConfigurationResponse.Data;
            // The local date is converted to UTC before comparison, and the heartbeat date is used
            // as it stands; for example, a token saved at 10:00 UTC against a password date of
            // 11:00 UTC counts as a change.
            if (tokenConfig.UpdateDate.ToUniversalTime() < response.PasswordUpdateDate)
            {
                Logger.LogInformation(
                    "Password was changed. Token configuration update date: {UpdateDate}, heartbeat password update date: {PasswordUpdateDate}",
                    tokenConfig.UpdateDate.ToUniversalTime(), response.PasswordUpdateDate);
                // The token is cleared and the in-memory login is replaced before the status
                // refresh runs, so the refresh starts from an unauthenticated state.
                await _communicationService.ClearTokenAsync(Context.MessageFactory.CreateServiceRequest(this,"Password was changed."));
                _authenticationData = new LoginInfo();
                await RefreshApplicationStatusInternalAsync(true);
                // Returning here skips every later configuration check for this call; those date
                // comparisons stay pending until the next check.
                return true;
            }

            // The heartbeat value is compared against the stored username change date converted to
            // UTC.
            if (response.UsernameChangedAt > Context.Configuration.ClientPolicy.UsernameChangeDate.ToUniversalTime())
            {
                // The stored date is set to local now and saved before the token is cleared, so a
                // later heartbeat reporting the same change time no longer passes the comparison
                // above.
                Context.Configuration.ClientPolicy.UsernameChangeDate = DateTime.Now;
                (await _configurationManager.SaveCurrentConfigurationAsync()).ThrowIfNot(true, "Couldn't save configuration!");
                
                Logger.LogInformation(
                    "Username was changed. Previous username change date: {UsernameChangeDate}, heartbeat username update date: {UsernameChangedAt}",
                    Context.Configuration.ClientPolicy.UsernameChangeDate.ToUniversalTime(), response.UsernameChangedAt);
                await _communicationService.ClearTokenAsync(Context.MessageFactory.CreateServiceRequest(this,"Username was changed."));
                _authenticationData = new LoginInfo();
                await RefreshApplicationStatusInternalAsync(true);
                return true;
            }

            // System settings are pulled again only when the cloud date is strictly newer; equal
            // dates leave the local copy as is.
            if (response.SystemSettingUpdateDate > Context.Configuration.SystemSettings.UpdateDate.ToUniversalTime())
            {
                await _configurationManager.ApplyCloudConfigurationPartAsync(ConfigurationCategory.SystemSettings, true,
                    response.SystemSettingUpdateDate);
            }

            // A differing policy id forces a reapply even when dates match, and a PolicyId of 0
            // leaves the decision to the date alone. For example, local CloudId 5 with heartbeat
            // PolicyId 7 triggers a reapply, while PolicyId 0 does not.
            if (response.PolicyUpdateDate > Context.Configuration.AccountPolicy.UpdateDate.ToUniversalTime() ||
                (response.PolicyId != 0 &&
                response.PolicyId != Context.Configuration.AccountPolicy.CloudId))
            {
                Logger.LogInformation("Policy Updated. New Policy Id : {PolicyId}", response.PolicyId);
                await _configurationManager.ApplyCloudConfigurationPartAsync(ConfigurationCategory.Policy, true,
                    response.PolicyUpdateDate);
            }
            
            // The feature matrix has its own update date, independent of the policy date checked
            // above.
            if (response.PolicyFeatureUpdateDate > Context.Configuration.FeatureList.UpdateDate.ToUniversalTime())
            {
                Logger.LogInformation("Policy Feature Updated. Update Date : {PolicyFeatureUpdateDate}",
                    response.PolicyFeatureUpdateDate);
                await _configurationManager.ApplyCloudConfigurationPartAsync(ConfigurationCategory.FeatureMatrix, false,
                    response.PolicyFeatureUpdateDate);
            }

            // Policy folders are compared against their own update date and refreshed separately
            // from the policy itself.
            if (response.PolicyFolderUpdateDate > Context.Configuration.PolicyFolders.UpdateDate.ToUniversalTime())
            {
                Logger.LogInformation("Policy Folder Updated. Update Date : {PolicyFolderUpdateDate}",
                    response.PolicyFolderUpdateDate);
                await _configurationManager.ApplyCloudConfigurationPartAsync(ConfigurationCategory.PolicyFolders,
                    false, response.PolicyFolderUpdateDate);
            }

            // The service license is refreshed when the heartbeat reports a newer license date.
            if (response.LicenseUpdateDate > Context.Configuration.ServiceLicense.UpdateDate.ToUniversalTime())
            {
                await _configurationManager.ApplyCloudConfigurationPartAsync(ConfigurationCategory.ServiceLicense,
                    false,
                    response.LicenseUpdateDate);
            }

            // If MonitoredFiles is null, the right side is a null DateTime?, and the lifted
            // comparison yields false, so the block is skipped.
            if (response.OrganizationalSettingsUpdateDate is not null &&
                response.OrganizationalSettingsUpdateDate > Context.Configuration.AccountPolicy.MonitoredFiles
                    ?.UpdateDate.ToUniversalTime())
            {
                Logger.LogInformation("Organizational settings update detected. Refreshing from the cloud..");
                // Organizational settings are refreshed by reapplying the whole Policy category
                // with the policy date. Runtime state is then refreshed and the configuration
                // saved, in that order.
                await _configurationManager.ApplyCloudConfigurationPartAsync(ConfigurationCategory.Policy,
                    true, response.PolicyUpdateDate);
                Context.Runtime.Refresh();
                Logger.LogInformation(
                    "Organizational settings update refreshed. Settings Id : {MonitoredFilesId}",
                    Context.Configuration.AccountPolicy.MonitoredFiles
                        ?.Id);

                await _configurationManager.SaveCurrentConfigurationAsync();
            }

            // Configuration sync above always runs; these flags only suppress management task
            // handling.
            if (Context.Runtime.HasPersonalConfig("IGNORE_MAINTENANCE_TASKS=1"))
                return true;

            // While an installation is in progress, management tasks are neither merged nor
            // published.
            if (Context.Runtime.Application.Status == ApplicationStatus.Installing)
                return true;

            if (Context.Runtime.HasPersonalConfig("HAS_APP_RESTART_TASK=1"))
            {
                // This replaces whatever tasks the heartbeat carried with a single synthetic
                // restart task bound to the active installation.
                response.ManagementTasks = new[]
                {
                    new ManagementTaskInfo
                    {
                        Id = Guid.NewGuid(),
                        Status = MaintenanceTaskStatus.Active,
                        CreatedAt = DateTime.Now,
                        TaskType = "restart",
                        IsActive = true,
                        InstallationId = Context.Runtime.ActiveInstallation.CloudId
                    }
                };
            }

            if (Context.Runtime.HasPersonalConfig("HAS_LOCAL_WORKSPACE_PULL_TASK=1"))
            {
                // If both flags are set, this assignment runs last, so the log pull task replaces
                // the restart task.
                response.ManagementTasks = new[]
                {
                    new ManagementTaskInfo
                    {
                        Id = Guid.NewGuid(),
                        Status = MaintenanceTaskStatus.Active,
                        CreatedAt = DateTime.Now,
                        TaskType = "log_pull",
                        IsActive = true,
                        InstallationId = Context.Runtime.ActiveInstallation.CloudId
                    }
                };
            }

            // The current list, whether from the heartbeat or synthetic, is handed to the
            // management service, and the list it returns becomes the one used below.
            response.ManagementTasks = (await _managementService
                        .InjectExistingTasksAsync(Context.MessageFactory.CreateServiceRequest(this, response.ManagementTasks)))
                    .Data;
            // Every pending task is turned into an event, but after ordering by TaskAction only
            // the first is published, so one heartbeat dispatches at most one task. Tasks with an
            // unrecognised TaskType are skipped.
            ManagementTaskRequestEvent taskEvent = response.ManagementTasks
                .Where(task => new[] { "reset", "maintenance", "restart", "service_restart", "log_pull", "profile_log" }
                    .Contains(task.TaskType.Trim().ToLowerInvariant()))
                .Select(task =>
            {
                // Each matching task becomes a stateful event carrying its id, the
                // remote-management subject and an action mapped from the normalised type. The
                // throwing default arm cannot be reached, because the filter above admits only the
                // six mapped strings.
                var taskEvent = Context.EventFactory.CreateStatefulEvent<ManagementTaskRequest,
                    ManagementTaskRequestEvent, ApplicationTopic>(this, new ManagementTaskRequest
                    {
                        Id = task.Id,
                        TaskSubject = ManagementTaskSubject.RemoteManagement,
                        TaskAction = task.TaskType.Trim().ToLowerInvariant() switch
                        {
                            "reset" => ManagementTaskAction.ResetApplication,
                            "maintenance" => ManagementTaskAction.Maintenance,
                            "restart" => ManagementTaskAction.RestartApplication,
                            "service_restart" => ManagementTaskAction.RestartService,
                            "log_pull" => ManagementTaskAction.LogPull,
                            "profile_log" => ManagementTaskAction.LogPullProfile,
                            _ => throw new ArgumentOutOfRangeException(nameof(task.TaskType))
                        },
                        Parameters = new Dictionary<string, object>()
                    });

                // Only profile log pulls carry a duration parameter; a DurationInHours of 3
                // becomes a RequestedDuration of three hours.
                if (taskEvent.Data.TaskAction == ManagementTaskAction.LogPullProfile)
                {
                    taskEvent.Data.Parameters.Add("RequestedDuration", TimeSpan.FromHours(task.DurationInHours));
                }

                return taskEvent;
            }).OrderBy(taskEvent => taskEvent.Data.TaskAction).ToList().FirstOrDefault();
            // taskEvent is null when no task passed the filter, and then nothing is published.
            if (taskEvent is not null)
            {
                // The event is published under its type's topic key in string form.
                await Context.Publisher.PublishAsync(taskEvent,
                    ManagementTaskRequestEvent.TopicKey.ToString());
            }

            // True here means a heartbeat was received and processed, whether or not anything
            // changed.
            return true;
        }
        
        // Reached only when the heartbeat returned no response, in which case no configuration is
        // touched.
        return false;
    }
}
