/*
 * Records one restore run: its date, destination, overwrite and new-file options, completion flag
 * and an optional root path.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

public class RestoreTask : BaseEntity<long>
{
    public DateTime Date { get; set; }
    public bool IsCompleted { get; set; }
    public string Destination { get; set; }
    public bool Overwrite { get; set; }
    public bool IgnoreNewFiles { get; set; }
    public string? RootPath { get; set; }

    /// <summary>
    /// Data is nullable, so code reading it must handle a missing collection.
    /// </summary>
    public virtual IEnumerable<RestoreData>? Data { get; set; }
}
