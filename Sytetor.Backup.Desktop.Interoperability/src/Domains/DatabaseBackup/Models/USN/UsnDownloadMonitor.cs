/*
 * Tracks one file download: part count, total and written bytes, destination, operation id and
 * start and end times, from which it derives a percentage and an elapsed time.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;

public class UsnDownloadMonitor
{
    public string FileName { get; set; }
    public int TotalPartCount { get; set; }
    public long TotalLength { get; set; }
    public long TotalBytesWritten { get; set; }
    public string Destination { get; set; }
    public string OperationId { get; set; }
    public DateTime StartedDate { get; set; }
    public DateTime? EndDate { get; set; }

    public double Percentage
    {
        get
        {
            // Avoids dividing by a zero or negative total, so an unknown length reads as 0
            // percent.
            if (TotalLength <= 0) return 0;
            // E.g. 2,500 written of 10,000 gives 25; results keep two decimals.
            return Math.Round((double)TotalBytesWritten / TotalLength * 100, 2);
        }
    }

    /// <summary>
    /// While EndDate is null, the duration keeps growing against the current UTC time, so
    /// StartedDate must also be UTC for a correct result.
    /// </summary>
    public TimeSpan Duration => (EndDate ?? DateTime.UtcNow) - StartedDate;

    /// <summary>
    /// hh shows only the hours part, without days: 25 hours prints as 01:00:00.
    /// </summary>
    public string DurationFormatted => Duration.ToString(@"hh\:mm\:ss");
}
