using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

public class DatabaseBackupItemHistoryCreateRequestData
{
    public long DatabaseBackupItemId { get; set; }
    public DateTime StartTime { get; set; }
    /// <summary>
    /// Whole seconds as a long. For example, a two-minute run is 120. Progress below uses 0.25 for
    /// 25%.
    /// </summary>
    public long DurationInSeconds { get; set; }
    public long Length { get; set; }
    public Lookup StatusType { get; set; }
    
    /// <summary>
    /// Represents the progress of a database backup item, 
    /// where 1.00 indicates 100% completion.
    /// </summary>
    public double Progress { get; set; }
    public string Message { get; set; }
}
