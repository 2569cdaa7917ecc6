/*
 * Represents one filesystem change and links it to neighbouring changes through Previous and Next.
 * This lets multi-part operations, such as temporary creates or deletes, moves, overwrites and
 * rapid modifications, be recognised, with only one event of a chain handed on. SchedulePublish
 * starts a delayed timer and cancels the previous event's timer. If the timer expires untouched,
 * it picks the latest Rename, Modify or Create in the chain and passes it to OnTimeout as
 * Delegated. CancelSchedule and End stop a pending timer, record a final Status and carry the
 * published flag back along Previous. The Is* checks classify an event from its type, neighbours,
 * timestamps and, for temporary checks, whether its path currently exists on disk.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Threading;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor
{
    public class FileSystemChangeEvent : EventBase
    {
        #region Fields

        /// <summary>
        /// Per-instance lock that serialises the cancellation body of CancelSchedule; recursing
        /// into Previous takes each earlier event's own lock in turn.
        /// </summary>
        private readonly object _lock = new();

        #endregion

        #region Constants

        public static readonly TimeSpan MutationTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Maximum interval between two change event of a file to consider it as continuation.
        /// </summary>
        public static readonly TimeSpan ContinuationInterval = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Interval to delay detection of a temporary/transient change.
        /// </summary>
        public static readonly TimeSpan TemporaryChangeDetectionDelay = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Interval to check for temporary/transient change of a filesystem entry.
        /// </summary>
        public static readonly TimeSpan TemporaryChangeCheckInterval = TimeSpan.FromMilliseconds(200);

        /// <summary>
        /// Maximum time interval for a filesystem entry to complete a move (Delete -> Create)
        /// </summary>
        public static readonly TimeSpan FilesystemEntryMoveDuration = TimeSpan.FromMilliseconds(1200);

        /// <summary>
        /// File system event change types that qualify for continuation check.
        /// </summary>
        public static readonly FileSystemChangeTypes[] ContinuationChangeTypes = new[] { FileSystemChangeTypes.Modify };

        /// <summary>
        /// Change types IsTemporaryEvent examines; for any other type it returns false without
        /// touching the disk.
        /// </summary>
        public static readonly FileSystemChangeTypes[] TemporaryChangeTypes = new[] { FileSystemChangeTypes.Create, FileSystemChangeTypes.Delete };

        #endregion Constants

        #region Members

        /// <summary>
        /// Non-null only while a SchedulePublish delay is pending. End cancels, disposes and clears
        /// it, and CancelSchedule treats null as nothing left to cancel.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        #endregion

        #region  Properties

        public long RootFolderId { get; set; }

        public string Name { get; set; }

        public string Extension { get; set; }

        public string OldExtension { get; set; }

        public string Path { get; set; }

        public string OldPath { get; set; }

        public bool IsFile { get; set; }

        public FileSystemChangeTypes ChangeType { get; set; }

        /// <summary>
        /// Called by SchedulePublish with the event chosen to stand for the chain and the Delegated
        /// status; the returned bool is not read there.
        /// </summary>
        public Func<FileSystemChangeEvent, FileSystemChangeEventStatus, bool> OnTimeout { get; set; }

        public FileSystemChangeEventStatus Status { get; set; }

        public FileSystemChangeEvent Previous { get; set; }

        public FileSystemChangeEvent Next { get; set; }

        /// <summary>
        /// IsTemporaryEvent uses this to disregard a Next event that has already been cancelled or
        /// ignored.
        /// </summary>
        public bool IsCancelled => Status is
            FileSystemChangeEventStatus.Cancelled or
            FileSystemChangeEventStatus.IgnoredAsContinuation or
            FileSystemChangeEventStatus.IgnoredAsTemporary or
            FileSystemChangeEventStatus.IgnoredAsDuplicate;

        #endregion Properties

        #region Methods

        /// <summary>
        /// Cancels the previous event's timer first, so only the newest event in a chain waits. It
        /// then waits for the timeout or until this event's own source or the inherited
        /// CancellationToken is cancelled. A cancelled delay is swallowed and handled by the guard
        /// below.
        /// </summary>
        public async void SchedulePublish(TimeSpan timeout)
        {
            Previous?.CancelSchedule();

            _cancellationTokenSource = new CancellationTokenSource();
            var linkedCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken, _cancellationTokenSource.Token);

            try
            {
                await Task.Delay(timeout, linkedCancellationToken.Token);
            }
            catch (TaskCanceledException) { }

            // Just to be sure..
            if (IsPublished || Next != null || linkedCancellationToken.IsCancellationRequested)
            {
                // Reached once End or CancelSchedule has run, once a later event owns the timer,
                // or when this event is already published.
                return;
            }

            if (IsPostTemporaryEvent())
            {
                IRuntimeInfo.CentralLoggerS.LogDebug("Multi-part filesystem change finalization timed-out. Ignoring the post-temporary event: {this}", this);
                return;
            }

            // Walks back through Previous and, from each event found, forward through Next. If any
            // of them is published, the chain was already handled and nothing fires.
            if (this.Recurse(item => item.Previous).Any(item => item.IsPublished || item.Recurse(innerItem => innerItem.Next).Any(innerItem => innerItem.IsPublished)))
            {
                IRuntimeInfo.CentralLoggerS.LogDebug("Multi-part filesystem change finalization timed-out. Ignoring the indirectly published event: {this}", this);
                return;
            }

            // Latest event by Date among those reached through Previous with type Rename, Modify
            // or Create, else this. Example: Create at t, Modify at t+1 s and this Delete at t+2 s
            // fire the Modify.
            var eventToFire = (
                this.Recurse(item => item.Previous).OrderByDescending(item => item.Date).FirstOrDefault(item => item.ChangeType is FileSystemChangeTypes.Rename or FileSystemChangeTypes.Modify or FileSystemChangeTypes.Create)
            ) ?? this;

            IRuntimeInfo.CentralLoggerS.LogDebug(
                "Multi-part filesystem change finalization timed-out. Firing the delegating event{isSelf}: {eventToFire}",
                eventToFire == this ? " (self)" : "",
                eventToFire
            );

            OnTimeout?.Invoke(eventToFire, FileSystemChangeEventStatus.Delegated);

            // If OnTimeout already ended this event, the source is null and this returns at once;
            // otherwise the event and any earlier ones with pending timers end as Cancelled.
            CancelSchedule();

        }

        /// <summary>
        /// Cancels back through Previous before ending this event, so the earliest events in the
        /// chain end first.
        /// </summary>
        public void CancelSchedule()
        {
            if (Status == FileSystemChangeEventStatus.Cancelled || _cancellationTokenSource == null)
            {
                return;
            }

            lock (_lock)
            {
                Previous?.CancelSchedule();
                this.End(FileSystemChangeEventStatus.Cancelled);

                IRuntimeInfo.CentralLoggerS.LogDebug("Event cancelled: {this}", this);
            }
        }

        /// <summary>
        /// Stops any pending timer, which also wakes a waiting SchedulePublish through its linked
        /// token. It then stores the status, derives IsPublished and ORs that flag into every event
        /// reached through Previous, so ending as Cancelled never clears an earlier event's flag.
        /// Example: ending C, preceded by B and A, as Delegated marks all three published.
        /// </summary>
        public void End(FileSystemChangeEventStatus endingStatus)
        {
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel(throwOnFirstException: false);
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }

            Status = endingStatus;
            this.IsPublished = endingStatus is FileSystemChangeEventStatus.Published or FileSystemChangeEventStatus.Processed or FileSystemChangeEventStatus.Timeout or FileSystemChangeEventStatus.Delegated;

            foreach(var item in this.Recurse(item => item.Previous))
            {
                item.IsPublished |= IsPublished;
            }
        }

        /// <summary>
        /// Only Modify qualifies. Another event reached through Previous must have a Date within
        /// ContinuationInterval of the current clock time, not of this event's Date. Example: an
        /// earlier event 3 s ago makes this a continuation; one 6 s ago does not.
        /// </summary>
        public bool IsContinuationEvent()
        {            
            if (ContinuationChangeTypes.Contains(ChangeType))
            {
                return this.Recurse(item => item.Previous).Any(item => item != this && item.Date >= DateTime.Now - ContinuationInterval);
            }

            return false;
        }

        /// <summary>
        /// A Create waits for its path to disappear and a Delete waits for it to reappear, checking
        /// File or Directory according to IsFile. Setup gives the wait a 200 ms check interval and
        /// a 2 s timeout, and a result of true marks the change as temporary.
        /// </summary>
        public bool IsTemporaryEvent()
        {
            if (!TemporaryChangeTypes.Contains(ChangeType))
            {
                return false;
            }

            void Setup(ResultWaitingOptions options)
            {
                options.CheckInterval = TemporaryChangeCheckInterval;
                options.Timeout = TemporaryChangeDetectionDelay;
            }

            var result = ChangeType switch
            {

                // "Create" wait maximum for 2 secs for entry to be pushed out if it's gone
                FileSystemChangeTypes.Create => this
                    .Watch(subject => subject.IsFile ? !File.Exists(subject.Path) : !Directory.Exists(subject.Path))
                    .WaitFor(true, Setup),
                // "Delete" wait maximum for 2 secs for entry to be pushed out if it has been regenerated
                FileSystemChangeTypes.Delete => this
                    .Watch(subject => subject.IsFile ? File.Exists(subject.Path) : Directory.Exists(subject.Path))
                    .WaitFor(true, Setup),
                _ => false
            };

            if (result != true)
            {
                // Without a confirmed result, the event still counts as temporary when a later
                // event follows that was not cancelled or ignored.
                return Next != null && !Next.IsCancelled;
            }

            return true;
        }

        /// <summary>
        /// A Rename, Modify or Delete with a Next is post-temporary when the first Create reached
        /// through Previous was ignored as temporary. A Create with a Next is post-temporary when
        /// the first Delete reached that way was. Every case without a Next is false.
        /// </summary>
        public bool IsPostTemporaryEvent()
        {

            // You are not temporary pal, if it's creation event, you will never be a post-temporary:
            if (ChangeType is FileSystemChangeTypes.Rename or FileSystemChangeTypes.Modify or FileSystemChangeTypes.Delete && this.Next != null)
            {

                // The first creation is the binary answer to transitive change...
                if (this.Recurse(item => item.Previous).FirstOrDefault(item => item.ChangeType == FileSystemChangeTypes.Create)?.Status is FileSystemChangeEventStatus.IgnoredAsTemporary)
                {
                    return true;
                }
            }

            if (ChangeType == FileSystemChangeTypes.Create && this.Next != null)
            {
                // More applicable to a directory overwrite, but still we have to make sure about file too.
                var deletePair = this.Recurse(item => item.Previous).FirstOrDefault(item => item.ChangeType == FileSystemChangeTypes.Delete);

                if (deletePair == null)
                {
                    return false;
                }

                return deletePair.Status is FileSystemChangeEventStatus.IgnoredAsTemporary;
            }

            return false;
        }

        /// <summary>
        /// Only a Create directly preceded by a Delete with the same Name and entry kind within
        /// FilesystemEntryMoveDuration qualifies, and the paths must differ. Example: Delete of
        /// a\x.txt, then Create of b\x.txt 900 ms later is a move; 1300 ms later it is not.
        /// </summary>
        public bool IsMoveEvent()
        {
            if (ChangeType != FileSystemChangeTypes.Create)
            {
                return false;
            }

            // In this schema we see the Move (cut-paste) as a Delete and then 
            // a Create event. In a very short time-span.
            bool isSameEntryActivity =
                (Previous?.ChangeType == FileSystemChangeTypes.Delete &&
                Previous.Name == Name &&
                Previous.IsFile == IsFile &&
                Date - Previous.Date <= FilesystemEntryMoveDuration
            );

            // Previous.Path is read only when isSameEntryActivity is true, which needs a non-null
            // Previous. string.Equals compares ordinally, so paths differing only in letter case
            // count as different.
            return isSameEntryActivity && !string.Equals(Path, Previous.Path);
        }

        /// <summary>
        /// Same test as IsMoveEvent but with an identical path, so one Delete and Create pair is
        /// never both a move and an overwrite.
        /// </summary>
        public bool IsOverwriteEvent()
        {
            if (ChangeType != FileSystemChangeTypes.Create)
            {
                return false;
            }

            // In this schema we see the overwrite as a Delete event and then a
            // Create event. In a very short time-span.
            bool isSameEntryActivity =
                Previous?.ChangeType == FileSystemChangeTypes.Delete &&
                Previous.Name == Name &&
                Previous.IsFile == IsFile &&
                Date - Previous.Date <= FilesystemEntryMoveDuration;

            return isSameEntryActivity && string.Equals(Path, Previous.Path);
        }

        public override string ToString() => $"{Date:yyyy-MM-dd HH:mm:ss.fff} | {ChangeType} {Path}" + (ChangeType == FileSystemChangeTypes.Rename ? ", Old path: " + OldPath : "");

        /// <summary>
        /// Goes one level deep only; with no Previous, the suffix ends empty after its label.
        /// </summary>
        public string ToStringShort(bool includePrevious = false) => $"{Date:yyyy-MM-dd HH:mm:ss.fff} | {ChangeType} | {Status}" + (includePrevious ? ", Previous: " + Previous?.ToStringShort(includePrevious: false) : "");

        #endregion
    }
}
