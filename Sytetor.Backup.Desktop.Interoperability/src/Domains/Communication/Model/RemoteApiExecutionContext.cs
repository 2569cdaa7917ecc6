/*
 * Tracks one remote API operation: the subject being worked on, the current activity, a start
 * time, an optional end time and a CancellationTokenSource for stopping it. The generic constraint
 * on TSubject lets Id forward straight to Subject.Id, so the context is identified by its subject.
 * ToString reports subject, activity and start time.
 */
using System;
using System.Threading;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model
{
    public class RemoteApiExecutionContext<TSubject, TActivity> : IRemoteApiExecutionContext<TSubject, TActivity>,
        IIdentifiableByNumber
        where TSubject : IIdentifiableByNumber
    {
        public long Id => Subject.Id;

        public TSubject Subject { get; set; }

        public TActivity Activity { get; set; }

        public DateTime StartedAt { get; set; }

        public DateTime? EndedAt { get; set; }

        public CancellationTokenSource Cancellation { get; set; }

        public override string ToString()
        {
            return $"Subject: {Subject}, Current Operation: {Activity}, Started At: {StartedAt}";
        }
    }
}
