/*
 * Tracks one execution's lifecycle as a time-stamped status history and holds its runtime task and
 * cancellation source. Current status, creation time, start time and last-change time are all
 * derived from that history rather than stored. ChangeStatus appends entries, and Cancel signals
 * the token, waits for and disposes the runtime task, then records Cancelled.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models
{
    public class ExecutionContext
    {
        public List<KeyValuePair<DateTime, ExecutionStatus>> StatusHistory { get; } = new();

        public ExecutionContext(Guid? id = null)
        {
            // Seeding Pending here keeps the history non-empty, so Last, MinBy and MaxBy always
            // have an entry to read.
            StatusHistory.Add(new(DateTime.Now, ExecutionStatus.Pending));
            Id = id ?? Guid.NewGuid();
        }

        public Guid Id { get; protected set; }
        public virtual ExecutionStatus Status => StatusHistory.Last().Value;
        public virtual DateTime StatusDate => StatusHistory.MaxBy(item => item.Key).Key;
        public virtual DateTime CreatedAt => StatusHistory.MinBy(item => item.Key).Key;
        /// <summary>
        /// Null until InProgress has been recorded; if it was recorded more than once, the earliest
        /// such timestamp is used.
        /// </summary>
        public virtual DateTime? StartedAt => !StatusHistory.Any(item => item.Value == ExecutionStatus.InProgress) ? null : StatusHistory.Where(item => item.Value == ExecutionStatus.InProgress).MinBy(item => item.Key).Key;
        public virtual Task? RuntimeTask { get; set; }
        public virtual Exception? Exception { get; set; }
        public virtual CancellationTokenSource? Cancellation { get; set; }
        public virtual CancellationToken UltimateCancellationToken { get; set; }

        public virtual void ChangeStatus(ExecutionStatus status)
        {
            // Repeating the current status adds nothing, so two consecutive
            // ChangeStatus(InProgress) calls leave a single entry.
            if (Status == status)
            {
                return;
            }

            StatusHistory.Add(new(DateTime.Now, status));
            IRuntimeInfo.CentralLoggerS.LogDebug("Execution status changed: {this}", this);
        }

        public virtual void Cancel()
        {
            IRuntimeInfo.CentralLoggerS.LogDebug("Execution cancelling: {this}", this);
            if (Cancellation is not null && !Cancellation.IsCancellationRequested)
            {
                Cancellation.Cancel();
            }

            // Disposal comes after the cancellation signal so the runtime task can see the token
            // and finish. If the task does not finish within WaitForFinish's timeout,
            // DisposeRuntimeTask throws and Cancelled is never recorded.
            DisposeRuntimeTask();
            ChangeStatus(ExecutionStatus.Cancelled);
        }

        public virtual void DisposeRuntimeTask()
        {
            IRuntimeInfo.CentralLoggerS.LogDebug("Execution runtime data disposing: {this}", this);
            if (RuntimeTask is not null)
            {
                if (!RuntimeTask.WaitForFinish())
                {
                    throw new Exception($"Execution runtime data disposing failed: {this}");
                }

                RuntimeTask.Dispose();
                RuntimeTask = null;
            }

            Cancellation?.Dispose();
            Cancellation = null;
        }

        public override string ToString() => $"Execution Id: {Id}, Created at: {CreatedAt}, Started at: {StartedAt}, Execution logical status: '{Status}', Execution runtime status: '{RuntimeTask?.Status}'";
    }
}
