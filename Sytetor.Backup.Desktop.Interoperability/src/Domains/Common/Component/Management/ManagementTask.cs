using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.RemoteManagement;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Component.Management
{
	/// <summary>
	/// Runs one remotely requested management action and records its timing, final status and
	/// result. The request Id becomes RequestId and a new Id is generated.
	/// </summary>
	public class ManagementTask : ManagementTaskRequest
	{
		/// <summary>
		/// Holds only one continuation; a later ContinueWith call replaces the earlier one.
		/// </summary>
		private Action<ManagementTask> _continuationAction;
		private readonly object _continuationLock = new object();
		private bool _finished;
		/// <summary>
		/// Left out of JSON, like Handler, Exception and Result, so only the request fields, dates
		/// and status are serialized.
		/// </summary>
		[JsonIgnore] public Dictionary<string, object> OutputBag { get; } = new Dictionary<string, object>();


		/// <summary>
		/// Protected so that instances come from Create, Run or RunAsync, which set the Created
		/// status.
		/// </summary>
		protected ManagementTask()
		{
		}

		[JsonIgnore] public IManagementTaskHandler Handler { get; set; }
		public Guid RequestId { get; set; }
		public bool? IsSuccessful { get; private set; }
		public DateTime? StartDate { get; private set; }
		public DateTime? FinishDate { get; private set; }
		public TaskStatus Status { get; private set; }
		[JsonIgnore] public Exception Exception { get; private set; }
		[JsonIgnore] public object Result { get; set; }

		/// <summary>
		/// It is invoked once, after the finish date and outcome are recorded; if set after that,
		/// it runs at once on the calling thread. It returns this so it can be chained.
		/// </summary>
		public ManagementTask ContinueWith(Action<ManagementTask> continuationAction)
		{
			bool runNow;
			lock (_continuationLock)
			{
				_continuationAction = continuationAction;
				runNow = _finished;
			}
			if (runNow)
				continuationAction?.Invoke(this);
			return this;
		}

		public override string ToString()
		{
			return $"'{TaskAction} {TaskSubject} ({RequestId})'";
		}

		/// <summary>
		/// Copies the request fields into a new task with a fresh Id. Parameters is assigned, not
		/// duplicated, so both objects share it.
		/// </summary>
		public static ManagementTask Create(ManagementTaskRequest managementTaskRequest)
		{
			return new ManagementTask
			{
				Id = Guid.NewGuid(),
				RequestId = managementTaskRequest.Id,
				TaskSubject = managementTaskRequest.TaskSubject,
				TaskAction = managementTaskRequest.TaskAction,
				Parameters = managementTaskRequest.Parameters,
				Status = TaskStatus.Created
			};
		}

		/// <summary>
		/// Runs the handler on the calling thread and returns only after the outcome and
		/// continuation are done.
		/// </summary>
		public static ManagementTask Run<TResult>(ManagementTaskRequest managementTaskRequest,
			Func<ManagementTaskRequest, CancellationToken, TResult>
				handler, CancellationToken cancellationToken = default)
		{
			var managementTask = Create(managementTaskRequest);
			managementTask.RunInternal(handler, cancellationToken);
			return managementTask;
		}

		/// <summary>
		/// Returns at once, so the returned task's status is still Created while the handler runs
		/// on the thread pool; read the result through ContinueWith. A token cancelled before the
		/// pool starts the work still reaches the handler, so the task ends as Canceled.
		/// </summary>
		public static ManagementTask RunAsync<TResult>(ManagementTaskRequest managementTaskRequest,
			Func<ManagementTaskRequest, CancellationToken, Task<TResult>> handler, CancellationToken cancellationToken = default)
		{
			var task = Create(managementTaskRequest);

			// Blocks a pool thread on the async handler so the same synchronous RunInternal path
			// records the outcome.
			Task.Run(() => { task.RunInternal((request, token) => handler(request, token).ConfigureAwait(false).GetAwaiter().GetResult(), cancellationToken); });

			return task;
		}


		private ManagementTask RunInternal<TResult>(Func<ManagementTaskRequest, CancellationToken, TResult> handler,
			CancellationToken cancellationToken = default)
		{
			StartDate = DateTime.Now;
			Status = TaskStatus.Running;

			try
			{
				Result = handler(this, cancellationToken);
				// A handler that returns normally after cancellation was requested still counts as
				// Canceled, not completed.
				Status = cancellationToken.IsCancellationRequested ? TaskStatus.Canceled : TaskStatus.RanToCompletion;
			}
			catch (OperationCanceledException)
			{
				Status = TaskStatus.Canceled;
			}
			catch (Exception e)
			{
				Status = TaskStatus.Faulted;
				Exception = e;
			}

			FinishDate = DateTime.Now;

			// Only RanToCompletion counts as success. Canceled and Faulted both give false.
			IsSuccessful = Status == TaskStatus.RanToCompletion;
			// Runs after IsSuccessful is set. An exception thrown here is not caught and reaches
			// the caller, or the pool task in RunAsync.
			Action<ManagementTask> continuation;
			lock (_continuationLock)
			{
				_finished = true;
				continuation = _continuationAction;
			}
			continuation?.Invoke(this);

			return this;
		}
	}
}
