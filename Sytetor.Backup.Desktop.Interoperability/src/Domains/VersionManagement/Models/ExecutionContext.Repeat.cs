using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models
{
    /// <summary>
    /// The Status, StatusDate, CreatedAt and StartedAt properties are all derived from
    /// StatusHistory. The list is never empty, because the constructor seeds it with Pending.
    /// </summary>
    public class ExecutionContext
    {
        public ExecutionContext(Guid? id = default)
        {
            // The seed entry gives MaxBy and MinBy an element. Without it, Status would fail on an
            // empty list.
            StatusHistory.Add(new(DateTime.Now, ExecutionStatus.Pending));
            // A null id generates a new Guid, so callers can restore a context under a known
            // identity.
            Id = id ?? Guid.NewGuid();
        }

        /// <summary>
        /// Basically the identity of the process. This identity is used when this context is being moved around in object instances that persists in temoral servers.
        /// This identity helps buring the '<see cref="ExecutionContext"/>' identity and the instance identity together.
        /// </summary>
        public Guid Id { get; protected set; }

        /// <summary>
        /// The current status of the task. Recommended thread safety sync object: '<see cref="StatusHistory"/>'.
        /// </summary>
        public virtual ExecutionStatus Status => StatusHistory.Last().Value;

        /// <summary>
        /// The time stamp of the current status of this context.
        /// </summary>
        public virtual DateTime StatusDate => StatusHistory.MaxBy(item => item.Key).Key;

        /// <summary>
        /// The time stamp of the creation of this instance
        /// </summary>
        public virtual DateTime CreatedAt => StatusHistory.MinBy(item => item.Key).Key;

        /// <summary>
        /// The time stamp of the start of runtime running provided by the runtime to specify the runtime status. This property is nullable.
        /// </summary>
        public virtual DateTime? StartedAt => StatusHistory.Any(item => item.Value == ExecutionStatus.InProgress) ? StatusHistory.Where(item => item.Value == ExecutionStatus.InProgress).MinBy(item => item.Key).Key : null;

        /// <summary>
        /// Runtime task
        /// </summary>
        public virtual Task RuntimeTask { get; set; }

        public virtual Exception Exception { get; set; }
        public virtual CancellationTokenSource Cancellation { get; set; }
        public virtual CancellationToken UltimateCancellationToken { get; set; }
        /// <summary>
        /// This is a plain List with no locking. The Status comment names it as the sync object,
        /// and callers that lock on it should also lock around ChangeStatus.
        /// </summary>
        public List<KeyValuePair<DateTime, ExecutionStatus>> StatusHistory { get; } = new();

        /// <summary>
        /// Change the status of the execution (current logical process status)
        /// </summary>
        /// <param name="status"></param>
        public virtual void ChangeStatus(ExecutionStatus status)
        {
            // Repeating the current status is ignored, so the history never holds two identical
            // consecutive entries.
            if (Status == status) return;

            StatusHistory.Add(new(DateTime.Now, status));
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(Sytetor.Backup.Desktop.Interoperability.Domains.Common.IRuntimeInfo.CentralLoggerS, "Execution status changed: {this}", new object[1]
            {
                this
            });
        }

        /// <summary>
        /// Cancel the current process execution
        /// </summary>
        public virtual void Cancel()
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(Sytetor.Backup.Desktop.Interoperability.Domains.Common.IRuntimeInfo.CentralLoggerS, "Execution cancelling: {this}", new object[1]
            {
                this
            });
            // Reading into a local guards only the null check. The Cancel call below reads the
            // property again.
            CancellationTokenSource cancellation = Cancellation;

            if (cancellation != null && !cancellation.IsCancellationRequested)
            {
                Cancellation.Cancel();
            }

            // The disposal happens before the status change and may throw, in which case the
            // status never becomes Cancelled.
            DisposeRuntimeTask();
            ChangeStatus(ExecutionStatus.Cancelled);
        }

        /// <summary>
        /// Manages disposing of the '<see cref="RuntimeTask"/>' and '<see cref="Cancellation"/>'.
        /// </summary>
        public virtual void DisposeRuntimeTask()
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(Sytetor.Backup.Desktop.Interoperability.Domains.Common.IRuntimeInfo.CentralLoggerS, "Execution runtime data disposing: {this}", new object[1]
            {
                this
            });

            if (RuntimeTask != null)
            {
                // Waits up to the default 5 minutes. A task still running after that raises the
                // exception below instead of being disposed.
                if (!RuntimeTask.WaitForFinish())
                {
                    throw new Exception($"Execution runtime data disposing failed: {this}");
                }

                // Task.Dispose throws unless the task has completed, which is why the wait above
                // comes first.
                RuntimeTask.Dispose();
                RuntimeTask = null;
            }

            // Cancellation is disposed even when there is no RuntimeTask.
            Cancellation?.Dispose();
            Cancellation = null;
        }

        public override string ToString()
            => $"Execution Id: {Id}, Created at: {CreatedAt}, Started at: {StartedAt}, Execution logical status: '{Status}', Execution runtime status: '{RuntimeTask?.Status}'";
    }
}
