/*
 * Tracks one remote API operation: the subject being worked on, the current activity, start and
 * end times, and a cancellation source. Its Id is the subject's Id, so it can be found by number
 * like the subject.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using System;
using System.Threading;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model
{
    public class RemoteApiExecutionContext<TSubject, TActivity> : IRemoteApiExecutionContext<TSubject, TActivity>, IIdentifiableByNumber
        where TSubject : IIdentifiableByNumber
    {
        /// <summary>
        /// Reads through to Subject on every access, so Subject must be set first.
        /// </summary>
        public long Id => Subject.Id;
        public TSubject Subject { get; set; }
        public TActivity Activity { get; set; }
        public DateTime StartedAt { get; set; }
        /// <summary>
        /// Nullable, so it can stay empty while the operation has not ended.
        /// </summary>
        public DateTime? EndedAt { get; set; }
        public CancellationTokenSource Cancellation { get; set; }
        /// <summary>
        /// Leaves out EndedAt and Cancellation.
        /// </summary>
        public override string ToString()
        {
            return $"Subject: {Subject}, Current Operation: {Activity}, Started At: {StartedAt}";
        }
    }
}
