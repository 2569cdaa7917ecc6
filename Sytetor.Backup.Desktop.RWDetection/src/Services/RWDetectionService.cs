/*
 * Watches for ransomware by file extension: it keeps the detector's safe and detected extension
 * lists in step with a server, consumes detection events from a topic, and raises one critical GUI
 * notification per suspicious extension. Start runs in order: refresh the lists, start the
 * detector, start the consumer, then launch a loop that every minute refreshes again and withdraws
 * notifications for extensions the server now lists as safe. The refresh timestamp is shared by
 * the event handler, GetDetectedExtensionsAsync and the loop, and each of them refreshes when it
 * is more than a minute old.
 */
using Autofac;

using Microsoft.Extensions.Logging;

using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Context;
using Sytetor.Backup.Desktop.RWDetection.Components;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.RWDetection.Services
{
	public class RWDetectionService : Interoperability.Base.Encapsulation.Service.ServiceBase<IRWDetectionServiceContext>, IRWDetectionService
	{

		#region Fields
		private readonly IConsumer<RWDetectedEvent> _rwDetectionConsumer;
		private readonly IRWDetector _detector;
		private readonly Interoperability.Domains.Communication.ApiClients.IRansomWareApiClient _apiClient;
		private Task _periodicCheckTask;
		/// <summary>
		/// Holds one notification per normalized extension, so repeated events reuse the same
		/// object; UpdateNotificationsAsync removes an entry once its extension becomes safe, and a
		/// later detection then builds a new notification.
		/// </summary>
		private readonly ConcurrentDictionary<string, Interoperability.Domains.Common.Notification.Notification> _extensionToNotificationDictionary = new();
		/// <summary>
		/// Set only by RefreshExtensionBaseAsync; starting at MinValue makes any staleness check
		/// fail until the first refresh.
		/// </summary>
		private DateTime _extensionRefreshDate = DateTime.MinValue;
		#endregion


		public RWDetectionService(Autofac.ILifetimeScope lifetimeScope,
								  IRWDetector detector,
								  Interoperability.Domains.Communication.ApiClients.IRansomWareApiClient apiClient,
								  IConsumer<RWDetectedEvent> rwDetectionConsumer) : base(lifetimeScope)
		{
			_detector = detector;
			_apiClient = apiClient;
			_rwDetectionConsumer = rwDetectionConsumer;
		}

		/// <summary>
		/// The lists are loaded before the detector and consumer start, so the first event is
		/// already checked against server data.
		/// </summary>
		protected override async Task<bool> StartInternalAsync(IServiceRequest request)
		{
			//Fetch the latest ransomware extensions from the server
			await RefreshExtensionBaseAsync();

			//Start the detector
			await _detector.StartAsync();

			//Start the consumer
			await _rwDetectionConsumer.StartAsync(Interoperability.Domains.Common.Interaction.TopicKeyStore.RWDetectionTopic.RWDetected.ToString(), 1, async fe =>
			{
				//Check if api user ransomware extension list is refreshed date have to be updated?
				if (_extensionRefreshDate < (DateTime.Now - TimeSpan.FromMinutes(1)))
				{
					// For example, with a last refresh at 10:00:00, an event at 10:01:30 is older
					// than the one-minute window and triggers a refresh first.
					await RefreshExtensionBaseAsync();
				}

				// Strips surrounding spaces and dots, lowercases, then prefixes one dot: " .EXE "
				// becomes ".exe" and "tar.gz." becomes ".tar.gz", so lookups match the detector's
				// set format.
				string normalizedExtension = $".{fe.Extension.Trim(' ', '.').ToLowerInvariant()}";

				//is the extension suspicious?
				if (_detector.SafeSet.Contains(normalizedExtension) == false)
				{

					// Any extension missing from the safe set counts as suspicious; the detection
					// report and the extra refresh happen only when the server accepts the report.
					var suspiciousExtension = Context.ObjectFactory.CreateSuspiciousExtension(normalizedExtension, "The extension is suspicious!");

					//Report new suspicious extension
					if (await _apiClient.ReportSuspiciousExtensionAsync(suspiciousExtension))
					{
						//Report detection
						await _apiClient.ReportDetectionAsync(Context.ObjectFactory.CreateDetectionNotification(normalizedExtension));

						//refresh the local extension list if server is updated by 'report'
						await RefreshExtensionBaseAsync();
					}

					// The factory runs only for an extension with no entry yet, so the warning log
					// in CreateRansomWareDetectionNotification marks the first sighting.
					var notification = _extensionToNotificationDictionary.GetOrAdd(normalizedExtension,
																				   _ =>
					{
						return CreateRansomWareDetectionNotification(normalizedExtension);
					});


					// Each repeat moves the existing notification's time to the latest sighting.
					notification.DateTime = DateTime.Now;

					// A repeat of the same extension adds the notification only when it is no longer
					// listed, so the same object is never listed twice.
					if (!Context.Runtime.Notifications.Contains(notification))
					{
						Context.Runtime.Notifications.Add(notification);
					}
				}
			});

			//Start period task for notification alert control
			if (_periodicCheckTask == null || _periodicCheckTask.Status > TaskStatus.Running)
			{
				// A new loop starts only when none exists or the previous one has finished,
				// faulted or been cancelled, so a restart does not run two loops.
				_periodicCheckTask = Task.Run(async () =>
				{
					// Cancellation is checked once per cycle and the delay ignores the token, so
					// the loop can take up to a minute to end after cancellation.
					while (!CancellationTokenSource.Token.IsCancellationRequested)
					{
						//Update notification alert
						await this.UpdateNotificationsAsync(request);

						//Wait for a minute
						await Task.Delay(TimeSpan.FromMinutes(1));
					}

				}, base.CancellationTokenSource.Token);
			}


			return await base.StartInternalAsync(request);

		}

		protected override async Task<bool> StopInternalAsync(IServiceRequest request)
		{
			//Stop the detector
			await _detector.StopAsync();

			//Stop the consumer
			await _rwDetectionConsumer.StopAsync();

			return await base.StopInternalAsync(request);
		}

		public async Task<IServiceResponse<IEnumerable<string>>> GetDetectedExtensionsAsync(IServiceRequest request)
		{
			// Returns the detector's detected set, refreshing first when the lists are over a
			// minute old.
			return await TryServiceResponseAsync(async () =>
			{
				//Check if api user ransomware extension list is refreshed date have to be updated?
				if (_extensionRefreshDate < (DateTime.Now - TimeSpan.FromMinutes(1)))
				{
					await RefreshExtensionBaseAsync();
				}
				return _detector.DetectedSet.AsEnumerable();
			}, null);
		}

		public IServiceResponse<Interoperability.Domains.RWDetection.Model.RWStatus> GetStatus()
		{
			return Context.MessageFactory.CreateServiceResponse<Interoperability.Domains.RWDetection.Model.RWStatus>(this, _detector.Status);
		}

		public async Task<IServiceResponse<bool>> UpdateNotificationsAsync(IServiceRequest request)
		{
			// Unlike the other callers, this refreshes unconditionally, then clears notifications
			// for every extension that is now safe.
			return await TryServiceResponseAsync(async () =>
			{
				//Refresh the extension lists from the server
				await RefreshExtensionBaseAsync();

				//Iterate all safe extensions
				foreach (var safeExtension in _detector.SafeSet)
				{
					// TryRemove both checks and removes the entry, so each notification is removed
					// and its suppression sent only once.
					var isApplicable = _extensionToNotificationDictionary.TryRemove(safeExtension, out var notification);


					if (isApplicable)//Has the extension notification been sent?
					{
						//Delete the alert from application
						Context.Runtime.Notifications.Remove(notification);

						//Send suppression to the server
						await _apiClient.SuppressDetectionAsync(Context.ObjectFactory.CreateDetectionNotification(safeExtension));
					}

				}

				return true;
			},
			false);
		}

		public IServiceResponse<bool> SuppressAlert()
		{
			_detector.SuppressAlert();
			return Context.MessageFactory.CreateServiceResponse(this, true);
		}

		/// <summary>
		/// Replaces both detector sets with the names from the server and stamps the refresh time;
		/// it returns true whenever it finishes, and failures from the API calls reach the caller
		/// as exceptions.
		/// </summary>
		private async Task<bool> RefreshExtensionBaseAsync()
		{
			//Fetch safe extensions from the server
			var safeExtensions = await _apiClient.GetSafeExtensionsAsync();

			//Fetch detected extensions from the server
			var detectedExtensions = await _apiClient.GetDetectedExtensionsAsync();


			_detector.SetSafeExtensions(safeExtensions.Select(extension => extension.Name));
			_detector.SetDetectedExtensions(detectedExtensions.Select(extension => extension.Name));

			_extensionRefreshDate = DateTime.Now;

			return true;
		}

		private Interoperability.Domains.Common.Notification.Notification CreateRansomWareDetectionNotification(string extension)
		{
			// Builds a critical warning aimed at the agent GUI whose message names the extension.
			var notification = Context.ObjectFactory.CreateNotification(this,
																Interoperability.Domains.Common.Notification.NotificationType.Warning,
																Interoperability.Domains.Common.Notification.NotificationTarget.AgentGui,
																Interoperability.Domains.Common.Notification.NotificationPriority.Critical,
																"Ransomware detected!",
																$"Ransomware detected, Extension: {extension}");

			Logger.LogWarning($"Notification for a potential RansomWare case has been created! Extension: {extension}");

			return notification;
		}


	}
}
