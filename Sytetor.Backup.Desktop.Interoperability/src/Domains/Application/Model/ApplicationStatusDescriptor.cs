/*
 * Tracks the application's status and turns each status into a run, pause or stop action through a
 * fixed lookup table. ChangeStatusAsync wraps a caller-supplied handler: the component is marked
 * as in transition while the handler runs, and the requested status, mode, description and
 * timestamp are applied only if the handler reports success. IsRunning, IsPaused and IsStopped
 * combine that action with the transition flag. ApplicationStopRequest uses the same table to
 * reject any stop reason that does not map to a stop action.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model
{
	public class ApplicationStatusDescriptor : ComponentBase
	{
		public ApplicationStatus Status
		{
			get;
			set;
		}

		public ApplicationStatusMode StatusMode
		{
			get;
			set;
		}

		public string StatusDescription
		{
			get;
			set;
		}

		/// <summary>
		/// Looks up the current Status in ApplicationStatusActions, so a status missing from the
		/// table throws KeyNotFoundException. For example, FileSynchronizationInProgress gives Run
		/// and RequiresLicense gives Stop.
		/// </summary>
		public ApplicationAction StatusAction
		{
			get
			{
				return ApplicationStatusActions[Status];
			}
		}

		public bool IsInMaintenanceMode
		{
			get;
			set;
		}

		public DateTime StatusChangeDate
		{
			get;
			set;
		} = DateTime.MinValue;

		public DateTime StatusRefreshDate
		{
			get;
			set;
		} = DateTime.MinValue;

		public DateTime StatusDeepRefreshDate
		{
			get;
			set;
		} = DateTime.MinValue;

		/// <summary>
		/// The handler does the actual work. Only a true result updates the four status fields; a
		/// false result or an exception leaves them as they were. The request's other flags are not
		/// read here.
		/// </summary>
		public async Task<bool> ChangeStatusAsync(ApplicationStatusChangeRequest applicationStatusChangeRequest, Func<Task<bool>> statusChangeHandler)
		{
			// Set before the handler runs so that status queries during the transition report
			// paused, not running or stopped.
			IsInStateTransition = true;

			bool ret;
			try
			{
				ret = await statusChangeHandler();

				if (ret)
				{
					Status = applicationStatusChangeRequest.NewStatus;
					StatusMode = applicationStatusChangeRequest.NewStatusMode;
					StatusDescription = applicationStatusChangeRequest.NewStatusDescription;
					StatusChangeDate = DateTime.Now;
				}
			}
			finally
			{
				// Cleared in finally so a throwing handler does not leave the component reporting
				// paused; the exception still reaches the caller.
				IsInStateTransition = false;
			}

			return ret;
		}

		/// <summary>
		/// True only outside a transition and for a Run or Resume action. No table entry maps to
		/// Resume, so in practice only Running and FileSynchronizationInProgress qualify.
		/// </summary>
		public override bool IsRunning()
		{
			return !IsInStateTransition && (StatusAction == ApplicationAction.Run || StatusAction == ApplicationAction.Resume);
		}

		/// <summary>
		/// A transition counts as paused whatever the stored action is. For every action the table
		/// produces, exactly one of the three checks is true at a time.
		/// </summary>
		public override bool IsPaused()
		{
			return IsInStateTransition || StatusAction == ApplicationAction.Pause;
		}

		public override bool IsStopped()
		{
			return !IsInStateTransition && StatusAction == ApplicationAction.Stop;
		}

		/// <summary>
		/// Each instance builds its own copy of this table and exposes it read-only.
		/// </summary>
		public IReadOnlyDictionary<ApplicationStatus, ApplicationAction> ApplicationStatusActions
		{
			get;
		} = new Dictionary<ApplicationStatus, ApplicationAction>()
		{
			{ ApplicationStatus.Idle, ApplicationAction.Pause },
			{ ApplicationStatus.Initializing, ApplicationAction.Pause },
			{ ApplicationStatus.Initialized, ApplicationAction.Pause },
			{ ApplicationStatus.InitializationFailed, ApplicationAction.Pause },
			{ ApplicationStatus.RequiresInstallation, ApplicationAction.Pause },
			{ ApplicationStatus.RequiresAuthentication, ApplicationAction.Pause },
			{ ApplicationStatus.RequiresCloudServiceConnection, ApplicationAction.Pause },
			{ ApplicationStatus.RequiresCloudConfiguration, ApplicationAction.Pause },
			{ ApplicationStatus.RequiresFreeDiskSpace, ApplicationAction.Pause },
			{ ApplicationStatus.RequiresLicense, ApplicationAction.Stop },
			{ ApplicationStatus.RequiresAvailableQuota, ApplicationAction.Stop },
			{ ApplicationStatus.StoppedDueUserRequest, ApplicationAction.Stop },
			{ ApplicationStatus.StoppedDueAccountPolicyWorkSchedule, ApplicationAction.Stop },
			{ ApplicationStatus.StoppedDueConfigurationUpdate, ApplicationAction.Stop },
			{ ApplicationStatus.StoppedDueServiceMaintenance, ApplicationAction.Stop },
			{ ApplicationStatus.RequiresAuthenticationWithHavingExternalLicense, ApplicationAction.Stop },
			{ ApplicationStatus.InstallationDeactivated, ApplicationAction.Stop },
			{ ApplicationStatus.Terminating, ApplicationAction.Stop },
			{ ApplicationStatus.Running, ApplicationAction.Run },
			{ ApplicationStatus.FileSynchronizationInProgress, ApplicationAction.Run },
			{ ApplicationStatus.PolicySynchronizationInProgress, ApplicationAction.Stop },
		};
	}

	#region AuxiliaryClasses

	public class ApplicationStatusChangeRequest
	{
		public ApplicationStatus NewStatus
		{
			get;
			set;
		}

		public ApplicationStatusMode NewStatusMode
		{
			get;
			set;
		}

		public string NewStatusDescription
		{
			get;
			set;
		}

		public bool PublishStatusChangeEvent
		{
			get;
			set;
		}

		public bool ByPassLicenseCheck
		{
			get;
			set;
		}

		public bool LicenseStatusChanged
		{
			get;
			set;
		}

		public bool ModuleStatusChanged
		{
			get;
			set;
		}

		public object Requester
		{
			get;
			set;
		}
	}

	public class ApplicationStopRequest
	{
		private ApplicationStatus _stopReason;

		public ApplicationStopRequest(ApplicationStatus stopReason)
		{
			StopReason = stopReason;
		}

		public ApplicationStatus StopReason
		{
			get
			{
				return _stopReason;
			}

			set
			{
				// Creates a temporary descriptor only to read its table; a value missing from the
				// table throws KeyNotFoundException instead. The constructor goes through this
				// setter, so new ApplicationStopRequest(ApplicationStatus.Running) throws, because
				// Running maps to Run.
				if (new ApplicationStatusDescriptor().ApplicationStatusActions[value] != ApplicationAction.Stop)
				{
					throw new ArgumentOutOfRangeException("The reason must be type of Stop Status (" + string.Join(',', EnumerationExtensions.GetAll(ApplicationStatus.Idle)) + ")");
				}

				_stopReason = value;
			}
		}

		public ApplicationStatusMode StopMode
		{
			get;
			set;
		}

		public string NewStatusDescription
		{
			get;
			set;
		}

		public bool PublishStatusChangeEvent
		{
			get;
			set;
		}

		public object Requester
		{
			get;
			set;
		}
	}

	#endregion AuxiliaryClasses
}
