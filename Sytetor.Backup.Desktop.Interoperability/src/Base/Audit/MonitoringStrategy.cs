/*
 * Bundles settings for how transfer statistics are produced and labelled for reads and writes, how
 * long they are kept, and how long inactivity or completion may take. Every value is fixed by a
 * constructor and only read afterwards. Both constructors store their arguments unchanged, with no
 * range checks, so zero or negative spans pass straight through.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Audit;

public class MonitoringStrategy
{
    /// <summary>
    /// A call with no arguments binds here rather than to the optional-parameter constructor. It
    /// gives a one-minute retention period, leaves the inactivity and completion timeouts at
    /// TimeSpan.Zero, and keeps transactional mode off.
    /// </summary>
    public MonitoringStrategy()
        : this(StatisticsGenerationType.Automatic, DataTransferStatisticsType.Read, DataTransferStatisticsType.Write,
            TimeSpan.FromMinutes(1))
    {
    }

    /// <summary>
    /// Omitted TimeSpan arguments default to TimeSpan.Zero here. So naming any argument, e.g. new
    /// MonitoringStrategy(transactionalModeEnabled: true), gives a zero retention period instead of
    /// one minute.
    /// </summary>
    public MonitoringStrategy(
        StatisticsGenerationType statisticsGenerationType = StatisticsGenerationType.Automatic,
        DataTransferStatisticsType statisticsTypeForReads = DataTransferStatisticsType.Read,
        DataTransferStatisticsType statisticsTypeForWrites = DataTransferStatisticsType.Write,
        TimeSpan statisticsRetentionPeriod = default,
        TimeSpan maxInactivityDuration = default,
        TimeSpan transferCompleteTimeout = default,
        bool transactionalModeEnabled = false)
    {
        StatisticsGenerationType = statisticsGenerationType;
        StatisticsTypeForReads = statisticsTypeForReads;
        StatisticsTypeForWrites = statisticsTypeForWrites;
        StatisticsRetentionPeriod = statisticsRetentionPeriod;
        MaxInactivityDuration = maxInactivityDuration;
        TransferCompleteTimeout = transferCompleteTimeout;
        TransactionalModeEnabled = transactionalModeEnabled;
    }

    public DataTransferStatisticsType StatisticsTypeForReads { get; }
    public DataTransferStatisticsType StatisticsTypeForWrites { get; }
    public StatisticsGenerationType StatisticsGenerationType { get; }

    public TimeSpan StatisticsRetentionPeriod { get; }

    public TimeSpan MaxInactivityDuration { get; }

    public TimeSpan TransferCompleteTimeout { get; }

    public bool TransactionalModeEnabled { get; }
}
