/*
 * Measures read and write throughput of transfers run through ExecuteStatisticalProcess. Each call
 * times the supplied handler with a per-direction stopwatch and lets an optional hook replace the
 * byte count. It then updates first and last timestamps and running totals, and appends a
 * timestamped sample to the read or write list, pruning samples older than the strategy's
 * retention period. The rate properties pick a time window from those samples and turn it into
 * bytes per second through GetAverage or GetAveragePrecise. In transactional mode totals build up
 * in pending counters that Commit folds in and Rollback discards; StateLock guards the sample
 * lists and those two operations.
 */
using System.Diagnostics;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Audit
{
    public class DataTransferMonitor
    {

        /// <summary>
        /// Holds committed bytes only; the public TotalBytesRead adds the pending
        /// TotalBytesReadTemp when read.
        /// </summary>
        private long _totalBytesRead;
        private long _totalBytesWritten;
        public delegate Task StatisticsChangedEventHandlerAsync();

        /// <summary>
        /// Raised at the end of every ExecuteStatisticalProcess call.
        /// </summary>
        public event StatisticsChangedEventHandlerAsync? ChangedAsync;

        /// <summary>
        /// Samples per direction, appended newest last; entries older than
        /// MonitoringStrategy.StatisticsRetentionPeriod are removed only when a new sample is
        /// added.
        /// </summary>
        private readonly List<DataTransferStatisticsItem> _readStatistics = new();
        private readonly List<DataTransferStatisticsItem> _writeStatistics = new();

        /// <summary>
        /// One stopwatch per direction, restarted at the start of each ExecuteStatisticalProcess
        /// call of that direction.
        /// </summary>
        private readonly Stopwatch _readStopwatch = new();
        private readonly Stopwatch _writeStopwatch = new();

        /// <summary>
        /// Guards the sample lists, the snapshots taken by EnsureStatisticsSet, and Commit and
        /// Rollback.
        /// </summary>
        protected readonly object StateLock = new();

        /// <summary>
        /// Shared instance used by every monitor constructed without a strategy.
        /// </summary>
        public static readonly MonitoringStrategy DefaultMonitoringStrategy = new();

        public DataTransferMonitor(MonitoringStrategy? monitoringStrategy = null)
        {
            MonitoringStrategy = monitoringStrategy ?? DefaultMonitoringStrategy;
        }

        public MonitoringStrategy MonitoringStrategy { get; }

        public DateTime? FirstReadDateTime { get; protected set; }
        public DateTime? LastReadDateTime { get; protected set; }
        public DateTime? FirstWriteDateTime { get; protected set; }
        public DateTime? LastWriteDateTime { get; protected set; }

        public long TotalBytesRead
        {
            // Includes pending transactional bytes, e.g. 500 committed plus 200 pending read as
            // 700.
            get => _totalBytesRead + TotalBytesReadTemp;
            // The setter writes only the committed field, so assigning the getter's value back
            // folds pending bytes in, which Commit relies on.
            protected set => _totalBytesRead = value;
        }

        public long TotalBytesWritten
        {
            get => _totalBytesWritten + TotalBytesWrittenTemp;
            protected set => _totalBytesWritten = value;
        }

        /// <summary>
        /// Pending bytes counted while MonitoringStrategy.TransactionalModeEnabled is set; Commit
        /// and Rollback zero them.
        /// </summary>
        protected long TotalBytesReadTemp { get; set; }
        protected long TotalBytesWrittenTemp { get; set; }

        public IEnumerable<DataTransferStatisticsItem> ReadStatistics => _readStatistics;
        public IEnumerable<DataTransferStatisticsItem> WriteStatistics => _writeStatistics;

        public void AddReadStatistics(TimeSpan duration, long bytesRead, DateTime? statisticsDate = null)
        {
            lock (StateLock)
            {
                // Pruning is measured from the current time, not from statisticsDate; ToList
                // copies the matches first so removal does not alter the list being enumerated.
                _readStatistics
                    .Where(stat => stat.StatisticsDate < DateTime.Now - MonitoringStrategy.StatisticsRetentionPeriod)
                    .ToList()
                    .ForEach(stat => _readStatistics.Remove(stat));

                // A null statisticsDate stamps the sample with the current time.
                _readStatistics.Add(new DataTransferStatisticsItem() { StatisticsDate = statisticsDate ?? DateTime.Now, BytesTransferred = bytesRead, Duration = duration });
            }
        }

        public void AddWriteStatistics(TimeSpan duration, long bytesWritten, DateTime? statisticsDate = null)
        {
            lock (StateLock)
            {
                // Same pruning and append as the read list, applied to write samples.
                _writeStatistics
                    .Where(stat => stat.StatisticsDate < DateTime.Now - MonitoringStrategy.StatisticsRetentionPeriod)
                    .ToList()
                    .ForEach(stat => _writeStatistics.Remove(stat));

                _writeStatistics.Add(new DataTransferStatisticsItem() { StatisticsDate = statisticsDate ?? DateTime.Now, BytesTransferred = bytesWritten, Duration = duration });
            }
        }

        /// <summary>
        /// Rate over the last second: bytes of the samples in the window divided by their summed
        /// durations.
        /// </summary>
        public long InstantBytesRead => GetAverage(GetLastStatisticsByDurationModel2(ReadStatistics, TimeSpan.FromSeconds(1), DateTime.Now));
        /// <summary>
        /// Anchors the one-second window at the newest sample that moved bytes, so the rate does
        /// not drop to zero during pauses; with no such sample the anchor falls back to one month
        /// before now.
        /// </summary>
        public long InstantBytesReadByLastHistoryItem => GetAverage(GetLastStatisticsByDurationModel2(ReadStatistics, TimeSpan.FromSeconds(1), EnsureStatisticsSet(ReadStatistics).Where(stat => stat.BytesTransferred > 0).ToList() is var nonEmptyReads && nonEmptyReads.Count > 0 ? nonEmptyReads.Max(stat => stat.StatisticsDate) : DateTime.Now.AddMonths(-1)));

        /// <summary>
        /// Same one-second read rate, but the window comes from GetLastStatisticsByDuration, which
        /// trims it to exactly one second of sample time.
        /// </summary>
        public long InstantBytesReadModel0 => GetAverage(GetLastStatisticsByDuration(ReadStatistics, TimeSpan.FromSeconds(1), DateTime.Now));

        /// <summary>
        /// Two-second write rate over the span from the oldest sample's start to the newest date,
        /// so idle time counts: a 0.5 s sample of 1,000,000 bytes dated 1 s ago spans from 1.5 s
        /// ago to now, giving 666,666 B/s where GetAverage would give 2,000,000.
        /// </summary>
        public long InstantBytesWritten => GetAveragePrecise(GetLastStatisticsByDurationModel2(WriteStatistics, TimeSpan.FromSeconds(2), DateTime.Now));
        public long InstantBytesWrittenByLastHistoryItem => GetAveragePrecise(GetLastStatisticsByDurationModel2(WriteStatistics, TimeSpan.FromSeconds(2), EnsureStatisticsSet(WriteStatistics).Where(stat => stat.BytesTransferred > 0).ToList() is var nonEmptyWrites && nonEmptyWrites.Count > 0 ? nonEmptyWrites.Max(stat => stat.StatisticsDate) : DateTime.Now.AddMonths(-1)));

        public long InstantBytesWrittenModel0 => GetAveragePrecise(GetLastStatisticsByDuration(WriteStatistics, TimeSpan.FromSeconds(2), DateTime.Now));
        /// <summary>
        /// Anchors the two-second window at the end of the last write, or at the current time
        /// before any write, and divides by summed durations.
        /// </summary>
        public long InstantBytesWrittenModel0ByLastWriteTime => GetAverage(GetLastStatisticsByDurationModel2(WriteStatistics, TimeSpan.FromSeconds(2), LastWriteDateTime ?? DateTime.Now));

        /// <summary>
        /// Rates over every retained sample, from the oldest sample's start to the newest sample's
        /// date.
        /// </summary>
        public long AverageBytesRead => GetAveragePrecise(ReadStatistics);
        public long AverageBytesWritten => GetAveragePrecise(WriteStatistics);

        /// <summary>
        /// Whole-session rate from first to last activity, e.g. 10,000,000 bytes over 5 s gives
        /// 2,000,000 B/s; equal first and last times give zero.
        /// </summary>
        public long AverageBytesReadPerceptional => FirstReadDateTime != null && ((LastReadDateTime ?? DateTime.Now) - FirstReadDateTime.Value).Ticks is var readTicks && readTicks != 0 ? TotalBytesRead * TimeSpan.TicksPerSecond / readTicks : 0;
        /// <summary>
        /// Mirrors the read rate; until the first write finishes, LastWriteDateTime is null and the
        /// span runs to the current time.
        /// </summary>
        public long AverageBytesWrittenPerceptional => FirstWriteDateTime != null && ((LastWriteDateTime ?? DateTime.Now) - FirstWriteDateTime.Value).Ticks is var writeTicks && writeTicks != 0 ? TotalBytesWritten * TimeSpan.TicksPerSecond / writeTicks : 0;

        /// <summary>
        /// Builds a window holding exactly duration worth of sample time, ending at referenceDate.
        /// Samples dated within [referenceDate - duration, referenceDate] are walked newest first.
        /// Whole samples are taken while they start inside the window and fit in the time left. Any
        /// remaining gap is filled by a synthetic sample carrying a proportional share of the first
        /// sample that did not fit.
        /// </summary>
        public IEnumerable<DataTransferStatisticsItem> GetLastStatisticsByDuration(IEnumerable<DataTransferStatisticsItem> statisticsSet, TimeSpan duration, DateTime referenceDate)
        {
            // Zero-byte, zero-duration sentinel dated at referenceDate, so the window reaches
            // referenceDate even when no sample is dated there.
            var newDateSet = new DataTransferStatisticsItem[] { new DataTransferStatisticsItem() { StatisticsDate = referenceDate, BytesTransferred = 0, Duration = TimeSpan.Zero } };

            var addedSet = statisticsSet.Union(newDateSet);

            var safeSet = EnsureStatisticsSet(addedSet
                .Where(stat => stat.StatisticsDate <= referenceDate && (stat.StatisticsDate >= referenceDate - duration || referenceDate - duration <= stat.StatisticsDate && referenceDate - duration > stat.StatisticsDate - stat.Duration)))
                .OrderByDescending(stat => stat.StatisticsDate);

            var resultingSet = new List<DataTransferStatisticsItem>();

            using var enumerator = safeSet.GetEnumerator();

            DataTransferStatisticsItem? beginItem = enumerator.MoveNext() ? enumerator.Current : null;

            var acumulatingDuration = TimeSpan.Zero;

            // E.g. duration 1 s and reference 10.000 s: a 0.5 s sample of 5000 bytes dated 9.800
            // starts at 9.300 and is taken; a 1 s sample of 4000 bytes dated 9.300 starts at
            // 8.300, before the window start 9.000, so the loop stops on it.
            while (beginItem != null && beginItem.StatisticsDate - beginItem.Duration > referenceDate - duration && acumulatingDuration + beginItem.Duration <= duration)
            {
                acumulatingDuration += beginItem.Duration;

                resultingSet.Add(beginItem);

                beginItem = enumerator.MoveNext() ? enumerator.Current : null;
            }

            // Continuing the example, the gap is 0.5 s, so a 0.5 s filler of floor(0.5 / 1 * 4000)
            // = 2000 bytes is added and GetAverage gives 7000 B/s.
            var lastHistoryItemGap = duration - acumulatingDuration;

            if (lastHistoryItemGap > TimeSpan.Zero)
            {
                // When the walk ran out of samples, the oldest taken sample anchors the filler
                // instead.
                var lastItemReference = beginItem ?? resultingSet.OrderByDescending(stat => stat.StatisticsDate).Last();

                // The filler is dated 1 ms before its anchor's start, so it sorts oldest; with no
                // sample left to split it adds time but no bytes, lowering the average.
                resultingSet.Add(new DataTransferStatisticsItem()
                {
                    StatisticsDate = (lastItemReference.StatisticsDate - lastItemReference.Duration).AddMilliseconds(-1),
                    BytesTransferred = beginItem != null ? (long)Math.Floor(lastHistoryItemGap / beginItem.Duration * beginItem.BytesTransferred) : 0,
                    Duration = lastHistoryItemGap,
                });
            }

            return resultingSet;
        }

        /// <summary>
        /// Applies the same sentinel and date filter as GetLastStatisticsByDuration without
        /// trimming, so samples that start before the window still count with their full duration
        /// and bytes; the result is newest first.
        /// </summary>
        public IEnumerable<DataTransferStatisticsItem> GetLastStatisticsByDurationModel2(IEnumerable<DataTransferStatisticsItem> statisticsSet, TimeSpan duration, DateTime referenceDate)
        {
            var newDateSet = new DataTransferStatisticsItem[] { new DataTransferStatisticsItem() { StatisticsDate = referenceDate, BytesTransferred = 0, Duration = TimeSpan.Zero } };

            var addedSet = statisticsSet.Union(newDateSet);

            var safeSet = addedSet
                .Where(stat => stat.StatisticsDate <= referenceDate && (stat.StatisticsDate >= referenceDate - duration || referenceDate - duration <= stat.StatisticsDate && referenceDate - duration > stat.StatisticsDate - stat.Duration));

            return EnsureStatisticsSet(safeSet);

        }

        /// <summary>
        /// Bytes per second as summed bytes over summed sample durations, ignoring gaps between
        /// samples; e.g. 3000 bytes over samples totalling 0.5 s give 6000. An empty set or zero
        /// total duration gives 0.
        /// </summary>
        public long GetAverage(IEnumerable<DataTransferStatisticsItem>? statisticsSet)
        {
            var safeSet = EnsureStatisticsSet(statisticsSet);

            if (safeSet.Any())
            {
                var totalDuration = safeSet.Sum(statistics => statistics.Duration.Ticks);

                if (totalDuration != 0)
                {
                    var totalBytes = safeSet.Sum(statistics => statistics.BytesTransferred);

                    return totalBytes * TimeSpan.TicksPerSecond / totalDuration;
                }
            }

            return 0;
        }
        /// <summary>
        /// Bytes per second over the elapsed span from the oldest sample's start to the newest
        /// sample's date, so gaps count; First and Last rely on EnsureStatisticsSet's newest-first
        /// order, and a zero span gives 0.
        /// </summary>
        public long GetAveragePrecise(IEnumerable<DataTransferStatisticsItem>? statisticsSet)
        {
            var safeSet = EnsureStatisticsSet(statisticsSet);

            if (!safeSet.Any())
            {
                return 0;
            }

            var startDate = safeSet.Last().StatisticsDate - safeSet.Last().Duration;
            var endDate = safeSet.First().StatisticsDate;

            var totalDuration = (endDate - startDate).Ticks;

            if (totalDuration != 0)
            {
                var totalBytes = safeSet.Sum(statistics => statistics.BytesTransferred);

                return totalBytes * TimeSpan.TicksPerSecond / (endDate - startDate).Ticks;
            }

            return 0;
        }

        /// <summary>
        /// Materializes a possibly lazy sequence into a newest-first array while holding StateLock,
        /// so queries over the live lists are enumerated while Add*Statistics cannot change them;
        /// null gives an empty array.
        /// </summary>
        private DataTransferStatisticsItem[] EnsureStatisticsSet(IEnumerable<DataTransferStatisticsItem>? statisticsSet)
        {
            lock (StateLock)
            {
                return statisticsSet?.OrderByDescending(item => item.StatisticsDate).ToArray() ?? Array.Empty<DataTransferStatisticsItem>();
            }
        }

        /// <summary>
        /// Runs processHandler, which returns the number of bytes it moved, and records the result
        /// as one sample for the given direction.
        /// </summary>
        public async Task ExecuteStatisticalProcess(DataTransferStatisticsType type, Func<Task<int>> processHandler)
        {
            var stopwatch = type == DataTransferStatisticsType.Read ? _readStopwatch : _writeStopwatch;

            stopwatch.Restart();

            // Only the first call of a direction sets its start time; a call of the other
            // direction assigns null, leaving the value unset.
            if (FirstReadDateTime == null)
            {
                FirstReadDateTime = type == DataTransferStatisticsType.Read ? DateTime.Now : null;
            }

            if (FirstWriteDateTime == null)
            {
                FirstWriteDateTime = type == DataTransferStatisticsType.Write ? DateTime.Now : null;
            }

            long bytesTransferred = await processHandler.Invoke();

            stopwatch.Stop();

            // An alter hook replaces the counted bytes; each hook receives its direction's total. Type
            // None skips hooks and samples as a write.
            bytesTransferred = type == DataTransferStatisticsType.Read ? await (AlterReadDataAmountAsync?.Invoke(TotalBytesRead) ?? Task.FromResult<long>(bytesTransferred)) : type == DataTransferStatisticsType.Write ? await (AlterWrittenDataAmountAsync?.Invoke(TotalBytesWritten) ?? Task.FromResult<long>(bytesTransferred)) : bytesTransferred;

            // The finish time also becomes the sample's date, so the sample spans from that time
            // minus the elapsed time.
            LastReadDateTime = type == DataTransferStatisticsType.Read ? DateTime.Now : LastReadDateTime;
            LastWriteDateTime = type == DataTransferStatisticsType.Write ? DateTime.Now : LastWriteDateTime;

            // Transactional mode keeps bytes pending until Commit; otherwise they go straight into
            // the committed total.
            if (MonitoringStrategy.TransactionalModeEnabled)
            {
                TotalBytesReadTemp += type == DataTransferStatisticsType.Read ? bytesTransferred : 0;
            }
            else
            {
                TotalBytesRead += type == DataTransferStatisticsType.Read ? bytesTransferred : 0;
            }

            if (MonitoringStrategy.TransactionalModeEnabled)
            {
                TotalBytesWrittenTemp += type == DataTransferStatisticsType.Write ? bytesTransferred : 0;
            }
            else
            {
                TotalBytesWritten += type == DataTransferStatisticsType.Write ? bytesTransferred : 0;
            }

            if (type == DataTransferStatisticsType.Read)
            {
                AddReadStatistics(stopwatch.Elapsed, bytesTransferred, LastReadDateTime);
            }
            else
            {
                AddWriteStatistics(stopwatch.Elapsed, bytesTransferred, LastWriteDateTime);
            }

            // Raised after totals and samples are updated, so handlers read the new values.
            ChangedAsync?.Invoke();
        }

        /// <summary>
        /// A null hook leaves the handler's byte count unchanged.
        /// </summary>
        public Func<long, Task<long>>? AlterReadDataAmountAsync { get; set; }
        public Func<long, Task<long>>? AlterWrittenDataAmountAsync { get; set; }

        /// <summary>
        /// Assigning each total to itself stores committed plus pending bytes in the committed
        /// field, so this must run before the pending value is zeroed.
        /// </summary>
        public void Commit()
        {
            lock (StateLock)
            {
                TotalBytesRead = TotalBytesRead;
                TotalBytesReadTemp = 0;

                TotalBytesWritten = TotalBytesWritten;
                TotalBytesWrittenTemp = 0;
            }
        }
        /// <summary>
        /// Discards pending bytes only; committed totals, timestamps and samples already recorded
        /// are kept.
        /// </summary>
        public void Rollback()
        {
            lock (StateLock)
            {
                TotalBytesReadTemp = 0;
                TotalBytesWrittenTemp = 0;
            }
        }
    }

}
