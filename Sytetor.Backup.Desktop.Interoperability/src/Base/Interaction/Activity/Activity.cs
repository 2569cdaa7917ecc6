/*
 * Tracks one unit of work on a subject from Begin to End, recording status, start and finish
 * times, any exception and a cancellation source. Cancellation is only created in Begin, so Cancel
 * before Begin cancels nothing and only records the Cancelled status. Every End overload ends in
 * the status-based one. That overload runs the optional callback before it stamps FinishedAt and
 * sets the final status.
 */
using System;
using System.Threading;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;

public class Activity<TSubjectBase, TSubjectClassification>
{
    public TSubjectClassification SubjectType { get; set; }
    public TSubjectBase Subject { get; set; }
    public ActivityCharacteristics Characteristics { get; set; }
    public ActivityStatus Status { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public Exception Exception { get; set; }
    public CancellationTokenSource Cancellation { get; set; }

    public virtual void Begin()
    {
        Status = ActivityStatus.InProgress;
        Cancellation = new CancellationTokenSource();
        StartedAt = DateTime.Now;
    }

    /// <summary>
    /// Success is inferred: with no Exception recorded the status becomes Successful, otherwise
    /// Failed.
    /// </summary>
    public virtual void End(Action beforeEnd = null) => End(Exception == null, beforeEnd);

    public virtual void End(bool isSuccessful, Action beforeEnd = null) =>
        End(isSuccessful ? ActivityStatus.Successful : ActivityStatus.Failed, beforeEnd);

    public virtual void End(Exception exception, Action beforeEnd = null)
    {
        Exception = exception;
        End(beforeEnd);
    }

    public virtual void End(ActivityStatus endingStatus, Action beforeEnd = null)
    {
        if (beforeEnd != null)
        {
            beforeEnd();
        }
        
        FinishedAt = DateTime.Now;
        Status = endingStatus;
    }

    public virtual void Cancel(Action beforeEnd = null)
    {
        Cancellation?.Cancel();
        End(ActivityStatus.Cancelled, beforeEnd);
    }
}
