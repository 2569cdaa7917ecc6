/*
 * Samples CPU usage from Windows performance counters into a snapshot object and, when asked, adds
 * the running process's memory, processor-time, priority and thread figures. The counters and the
 * Process object are static, so every snapshot reads through the same shared instances.
 * ReadCurrent takes the CPU readings and the timestamp, then calls ReadProcessStatistics only when
 * details are requested. A counter's NextValue reports the rate since its previous call, so each
 * CPU figure covers the interval since the last ReadCurrent.
 */
using System.Diagnostics;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.ResourceMonitoring;

public class ResourceMonitorItem
{
    /// <summary>
    /// One static Process serves every snapshot, so a Refresh made for one instance updates the
    /// values that all later reads see.
    /// </summary>
    static readonly Process CurrentProcess = Process.GetCurrentProcess();

    /// <summary>
    /// The instance is looked up by process name, so another process with the same name can share
    /// the counter instance.
    /// </summary>
    static readonly PerformanceCounter CpuCounterSelf = new("Process", "% Processor Time",
        Process.GetCurrentProcess().ProcessName, true);

    static readonly PerformanceCounter CpuCounterTotal =
        new("Processor Information", "% Processor Time", "_Total", true);

    static readonly PerformanceCounter CpuCounterTotal2 =
        new("Processor Information", "% Processor Utility", "_Total", true);

    public DateTime? StatisticsDate { get; set; } = null;
    public int ThreadsCount { get; set; }
    public float CpuPercentTotal { get; set; }
    public float CpuPercentTotal2 { get; set; }
    public float CpuPercentTotal3 { get; set; }
    public float CpuPercentSelf { get; private set; }
    public float CpuPercentSelf2 { get; set; }
    public float CpuPercentSelf3 { get; set; }
    public float CpuPercentGc { get; set; }
    public long NonpagedSystemMemorySize64 { get; set; }
    public long PeakWorkingSet64 { get; set; }
    public long PeakVirtualMemorySize64 { get; set; }
    public long PeakPagedMemorySize64 { get; set; }
    public long PagedMemorySize64 { get; set; }
    public long PagedSystemMemorySize64 { get; set; }
    public TimeSpan TotalProcessorTime { get; set; }
    public TimeSpan PrivilegedProcessorTime { get; set; }
    public TimeSpan UserProcessorTime { get; set; }
    public ProcessPriorityClass PriorityClass { get; set; }
    public int BasePriority { get; set; }
    public DateTime Date { get; private set; }
    public long WorkingSet64 { get; set; }

    /// <summary>
    /// With readDetails false, the process statistics keep their defaults of zero, and
    /// StatisticsDate stays null.
    /// </summary>
    public static ResourceMonitorItem ReadCurrent(bool readDetails = false)
    {
        // A counter's first NextValue returns 0, so the first sample after startup reads as zero.
        var cpuSelf = CpuCounterSelf.NextValue();
        var resourceMonitorItem = new ResourceMonitorItem()
        {
            CpuPercentSelf = Math.Min(cpuSelf, 100),
            CpuPercentSelf2 = Math.Min(cpuSelf / Environment.ProcessorCount, 100),
            CpuPercentTotal = Math.Min(CpuCounterTotal.NextValue(), 100),
            CpuPercentTotal2 = Math.Min(CpuCounterTotal2.NextValue(), 100),
            Date = DateTime.Now,
        };
        if (readDetails)
            resourceMonitorItem.ReadProcessStatistics();
        return resourceMonitorItem;
    }

    public void ReadProcessStatistics()
    {
        // Process caches property values after the first read, so without Refresh every later
        // snapshot would repeat stale numbers.
        CurrentProcess.Refresh();
        // Reset to null on each refresh, so it is never set in the shown code.
        StatisticsDate = null;
        WorkingSet64 = CurrentProcess.WorkingSet64;
        BasePriority = CurrentProcess.BasePriority;
        PriorityClass = CurrentProcess.PriorityClass;
        UserProcessorTime = CurrentProcess.UserProcessorTime;
        PrivilegedProcessorTime = CurrentProcess.PrivilegedProcessorTime;
        TotalProcessorTime = CurrentProcess.TotalProcessorTime;
        PagedSystemMemorySize64 = CurrentProcess.PagedSystemMemorySize64;
        PagedMemorySize64 = CurrentProcess.PagedMemorySize64;
        PeakPagedMemorySize64 = CurrentProcess.PeakPagedMemorySize64;
        PeakVirtualMemorySize64 = CurrentProcess.PeakVirtualMemorySize64;
        PeakWorkingSet64 = CurrentProcess.PeakWorkingSet64;
        NonpagedSystemMemorySize64 = CurrentProcess.NonpagedSystemMemorySize64;
        // Threads is read from the snapshot taken by Refresh above.
        ThreadsCount = CurrentProcess?.Threads?.Count ?? 0;
    }
}
