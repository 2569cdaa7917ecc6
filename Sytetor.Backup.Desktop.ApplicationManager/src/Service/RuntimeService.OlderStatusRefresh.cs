/*
 * Recomputes the application's status and passes it to the status manager as a set-only change
 * request. A status in the maintenance or configuration-update sets is kept as it is.
 * RequestNotResponded is kept while permanent stop is allowed or the pause period has not passed,
 * and becomes Started after that. Any other status is rebuilt: the work-schedule status is read,
 * the status manager refresh is awaited, and then, unless that status is Unknown, a chain of
 * checks picks the first status that matches. The shared _applicationStatusChangeRequest field
 * carries the result.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Utility.Cloud;
using System;
using System.Linq;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.HeartBeat;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.RemoteManagement;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Communication;

namespace Sytetor.Backup.Desktop.ApplicationManager.Service
{
    public partial class RuntimeService : ServiceBase<IApplicationManagerContext>, IRuntimeService
    {
        public async Task<bool> RefreshApplicationStatus(bool deepRefresh)
        {
            // Despite its name, this variable holds the status that will be published, and it
            // starts as the current one.
            var previousApplicationStatus = this.Context.Runtime.Application.Status;

            // The empty branch republishes the current status unchanged, so a maintenance or
            // configuration-update state is never overwritten here.
            if (this._statusManager.ServiceMaintenanceApplicationStatus.Contains(this.Context.Runtime.Application.Status) ||
                this._configurationManager.ConfigurationUpdateApplicationStatus.Contains(this.Context.Runtime.Application.Status)) 
            {
            }
            else if (this.Context.Runtime.Application.Status == ApplicationStatus.RequestNotResponded)
            {
                // Subtracting the dates gives a TimeSpan that is compared with pause_days. For
                // example, a change two days ago with a three-day pause keeps RequestNotResponded,
                // while a change four days ago falls through to Started.
                if (this.Context.Configuration.AccountPolicy.AllowPermanentStop ||
                    DateTime.Now - this.Context.Runtime.Application.StatusChangeDate <= this.Context.Configuration.SystemSettings.pause_days)
                {
                }
                else
                {
                    previousApplicationStatus = ApplicationStatus.Started;
                }
            }
            else 
            { 
                // If the schedule yields Unknown, none of the checks below run, and Unknown is
                // published.
                previousApplicationStatus = this.Context.Runtime.GetWorkScheduleAppliedApplicationStatusAsync();
            
                // The checks below read runtime values only after this refresh has been awaited.
                await this._statusManager.RefreshStatusAsync(deepRefresh);

                if (previousApplicationStatus != ApplicationStatus.Unknown)
                {
                    // The order sets priority, because the first match wins: no cloud service
                    // outranks every licensing, quota or disk condition.
                    if (this.Context.Runtime.CloudServiceStatus == CloudServiceStatus.NoService)
                    {
                        previousApplicationStatus = ApplicationStatus.CloudNotAvailable;
                    }
                    else if (this.Context.Runtime.AuthenticationStatus == CloudServiceAuthenticationStatus.NotAuthenticated || this.Context.Runtime.ActiveInstallation == null && !this.HasAuthenticationData())
                    {
                        // Any registered entry in the licensing list is enough to report
                        // DeviceDetected.
                        if (this.Context.Runtime.LicensingStatus.Any(licensingInfo => licensingInfo.LicensingStatus == LicensingStatus.Registered))
                        {
                            previousApplicationStatus = ApplicationStatus.DeviceDetected;
                        }
                        else
                        {
                            // With no registered entry, the client policy decides between the two
                            // unregistered statuses.
                            previousApplicationStatus = this.Context.Configuration.ClientPolicy.AnotherInstallationDetected ? ApplicationStatus.AnotherInstallationDetected : ApplicationStatus.NotRegistered;
                        }
                    }
                    else if (!this.Context.Runtime.HasValidLicense)
                    {
                        previousApplicationStatus = ApplicationStatus.LicenseNotAvailable;
                    }
                    else if (this.Context.Runtime.ActiveInstallation is null)
                    {
                        previousApplicationStatus = ApplicationStatus.InstallationNotAvailable;
                    }
                    else if (!this.Context.Runtime.HasCloudConfiguration)
                    {
                        previousApplicationStatus = ApplicationStatus.EmptyConfiguration;
                    }
                    else if (this.Context.Runtime.QuotaStatus == CloudServiceQuotaStatus.Full)
                    {
                        previousApplicationStatus = ApplicationStatus.QuotaFull;
                    }
                    else if (((int)this.Context.Runtime.ResourcesStatus & 1) != 0)
                    {
                        previousApplicationStatus = ApplicationStatus.NotEnoughFreeSpace;
                    }
                    else if (this.Context.Runtime.HasActiveFileSynchronization)
                    {
                        // Started is reached only when every earlier check passes and no file
                        // synchronization is active.
                        previousApplicationStatus = ApplicationStatus.WorkingOnFile;
                    }
                    else
                    {
                        previousApplicationStatus = ApplicationStatus.Started;
                    }
                }
            }
            this._applicationStatusChangeRequest.NewStatus = previousApplicationStatus;
            // OnlySet mode is applied on every call, whichever branch chose the status.
            this._applicationStatusChangeRequest.NewStatusMode = ApplicationStatusMode.OnlySet;

            await this._statusManager.SetApplicationStatusAsync(this._applicationStatusChangeRequest);
            
            // The method returns true whenever the set call completes, so an exception from either
            // awaited call propagates instead.
            return true;
        }

    }
}
