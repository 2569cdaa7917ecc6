/*
 * Records one data transfer sample: its date, duration and bytes moved.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Audit;

public class DataTransferStatisticsItem
{
    public DateTime StatisticsDate { set; get; }

    public TimeSpan Duration { set; get; }
    public long BytesTransferred { set; get; }
}
