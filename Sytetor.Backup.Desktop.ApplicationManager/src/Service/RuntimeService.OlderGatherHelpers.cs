/*
 * Helper methods for RuntimeService that collect the data a client view needs: feature flags
 * adjusted for the current platform, account and client policies, the license, the cloud token,
 * live user profiles and client-facing notifications. They also lock the user interface, locate
 * the updater executable, wait for a running status update to finish and turn a remote management
 * task into a request event. Most helpers read Context.Configuration or Context.Runtime directly;
 * the profile helper queries the profile repository and the wait helper polls the status manager.
 */
using Autofac;
using Microsoft.EntityFrameworkCore;
using Sytetor.Backup.OperatingSystem.Managed;
using Sytetor.Backup.Desktop.ApplicationManager.Constants.Logging.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Result;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Bootstrap.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.Data;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Notification;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.RemoteManagement;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Text.Constants;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service.Exceptions;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Result.Constants;
using System.Reflection;
using System.IO;
using Sytetor.Backup.OperatingSystem.Managed.Processes;
using Sytetor.Backup.OperatingSystem.Managed.Windows;
using System.Net.NetworkInformation;
using Sytetor.OperatingSystem.Managed.Security.Cryptography;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Exceptions;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;

namespace Sytetor.Backup.Desktop.ApplicationManager.Service
{
    public partial class RuntimeService : ServiceBase<IApplicationManagerContext>, IRuntimeService
    {
        /// <summary>
        /// Platform rules apply in sequence on the result of Clone rather than on the
        /// configuration's list directly: outside Windows "email" is disabled, and on macOS "sql"
        /// is disabled as well, so macOS loses both.
        /// </summary>
        private IFeatureList __gatherFeatureList()
        {
            // clone features list from configuration
            var features = Context.Configuration.FeatureList.Clone();

            // disable email features outside windows
            if(Context.Runtime.CurrentPlatform != Platform.Windows)
            {
                // The name check lowers case, so "Email" and "EMAIL" both match; ToList is needed
                // because ForEach is a List method.
                features.AgentFeatures.Where(x => x.Name.ToLower() == "email").ToList().ForEach(x => x.Enabled = false);
            }

            // disable sql features in mac
            if(Context.Runtime.CurrentPlatform == Platform.MacOS)
            {
                features.AgentFeatures.Where(x => x.Name.ToLower() == "sql").ToList().ForEach(x => x.Enabled = false);
            }

            // return the list of features
            return features;
        }

        /// <summary>
        /// Hands back the configured policy object itself, with no filtering.
        /// </summary>
        private IAccountPolicy __gatherAccountPolicy()
        {
            // gathers the account policy
            return Context.Configuration.AccountPolicy;
        }

        private IClientPolicy __gatherClientPolicy()
        {
            // Returns the configured client policy unchanged.
            return Context.Configuration.ClientPolicy;
        }

        /// <summary>
        /// Excludes profiles whose DeletedAt is set and passes four folder property names to the
        /// repository query along with the filter.
        /// </summary>
        private async Task<List<KnownUserProfile>> __gatherKnownUserProfiles()
        {
            // ask repository to organize list
            return (await _knownUserProfileRepository.QueryAsync(item => (item.DeletedAt == null), "DesktopFolder", "DocumentsFolder", "ImagesFolder", "VideosFolder")).ToList();
        }

        /// <summary>
        /// Returns the configured service license without awaiting anything.
        /// </summary>
        private async Task<License> __gatherLicenseInformation()
        {
            // returns the service license.
            return Context.Configuration.ServiceLicense;
        }

        /// <summary>
        /// Where is deferred, so the filter runs against Runtime.Notifications each time the result
        /// is enumerated; only Client and ClientWithAgent targets pass.
        /// </summary>
        private IEnumerable<Notification> __gatherNotifications()
        {
            // ask store to give us a filtered listing
            var notifications = Context.Runtime.Notifications.Where(notification => ((notification.Target == NotificationTarget.Client) || (notification.Target == NotificationTarget.ClientWithAgent)));

            // return back notifications
            return notifications;
        }

        /// <summary>
        /// The assignment expression evaluates to the assigned value, so this method always returns
        /// true.
        /// </summary>
        private bool __lockUserInterface()
        {
            // mark the user interface as locked
            return Context.Runtime.IsUserInterfaceLocked = true;
        }

        /// <summary>
        /// Builds a file path rather than a directory: the entry assembly's own directory joined
        /// with the updater executable's file name.
        /// </summary>
        private string __searchApplicationUpdateDirectory()
        {
            // search binaries in the current assembly.
            Logger.LogDebug("Searching for application update directory...");

            // get the path of the whole application and find its parent where wyUpdate should be.
            var soloPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            // this is the whole product folder (no specificity)
            // find wyUpdate's executable here.
            return Path.Combine(soloPath, "wyUpdate.exe");
        }

        /// <summary>
        /// StartNew with an async lambda yields a task that wraps another task; Unwrap makes the
        /// outer await last until WaitUntil itself completes, not just until the lambda reaches its
        /// first await.
        /// </summary>
        private async Task __waitForStatusRefresh()
        {
            // lets define a timespan
            TimeSpan statusUpdateWaitThreshold = TimeSpan.FromSeconds(10);

            // interface async wait :)
            await Task.Factory.StartNew(async () =>
            {
                // Polls the status manager until no status update is in progress.
                await WaitUntil(() => (!_statusManager.StatusUpdateInProgress), options =>
                {
                    // Caps the wait at the 10-second threshold defined above.
                    options.Timeout = statusUpdateWaitThreshold;
                });
            }).Unwrap();
        }

        /// <summary>
        /// Task types are trimmed and lowercased before matching, so " Restart " maps to Restart;
        /// an unlisted type throws ArgumentOutOfRangeException, and a null TaskType fails at Trim
        /// with a NullReferenceException.
        /// </summary>
        private ManagementTaskRequestEvent __createTaskEvent(ManagementTaskInfo task)
        {
            // create a managementtaskevent
            var taskEvent = Context.EventFactory.CreateStatefulEvent<ManagementTaskRequest, ManagementTaskRequestEvent, ApplicationTopic>(
                this,
                new ManagementTaskRequest()
                {
                    Id = task.Id,
                    TaskSubject = ManagementTaskSubject.AppCommand,
                    TaskAction = task.TaskType.Trim().ToLowerInvariant() switch
                    {
                        "reset" => ManagementTaskAction.Reset,
                        "maintenance" => ManagementTaskAction.Maintenance,
                        "restart" => ManagementTaskAction.Restart,
                        "service_restart" => ManagementTaskAction.ServiceRestart,
                        "log_pull" => ManagementTaskAction.AgentLogPull,
                        "profile_log" => ManagementTaskAction.ProfileInspection,
                        _ => throw new ArgumentOutOfRangeException("TaskType")
                    },
                    Parameters = new Dictionary<string, object>()
                }
            );

            // profile inspection carries the requested duration
            if (taskEvent.Data.TaskAction == ManagementTaskAction.ProfileInspection)
            {
                ((Dictionary<string, object>)taskEvent.Data.Parameters).Add("RequestedDuration", TimeSpan.FromHours(task.DurationInHours));
            }

            // For a profile_log task with DurationInHours of 2, Parameters holds RequestedDuration
            // as a two-hour TimeSpan; other actions get an empty dictionary.
            return taskEvent;
        }

        /// <summary>
        /// Reads the token straight from the runtime context with no refresh or validation.
        /// </summary>
        private string __gatherCloudToken()
        {
            // this procedure will read the cloud token directly from runtime context.
            return Context.Runtime.CloudServiceToken;
        }
    }
}
