/*
 * Holds upload and download rates, part lengths and parallelism limits for synchronization, with
 * defaults callers can override, except MaxParallelFileProcess, which is fixed at 5.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using System;

namespace Sytetor.Backup.Desktop.Synchronization.Configurations;

public class SynchronizationConfiguration:ISynchronizationConfiguration
{
    public long UploadBps { get; set; }
    public long DownloadBps { get; set; }
    public long PartLength { get; set; } = 26214400;
    public long UsnPartLength { get; set; } = 209715200;
    public int MaxPartCountPerFile { get; set; } = 3;
    public int MaxParallelFileProcess => 5;
    public int MaxParallelUpload { get; set; } = 10;
    public int MaxParallelVersion { get; set; } = 20;
    public DateTime UpdateDate { get; set; } = DateTime.Now;
}
