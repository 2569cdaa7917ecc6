/*
 * Flag set of monitoring states with one bit each, so Any equals 15 and matches every state.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;

[Flags]
public enum FileSystemEntryMonitoringStatus
{
    Monitored = 1 << 0,
    NotMonitored = 1 << 1,
    ManuallyExcluded = 1 <<2,
    ExcludedByConfiguration = 1 << 3,
    Any = Monitored | NotMonitored | ManuallyExcluded |ExcludedByConfiguration
}
