/*
 * Represents a database restore order and its per-database items, deriving summary counts from the
 * item collection on every read instead of storing them. The order and each item carry a status
 * enum plus a text form of it, and the counts compare item statuses against the Fail and Done
 * values. A null item collection yields zero for every count rather than throwing.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

namespace Sytetor.Backup.Desktop.APIService.Models.USNDatabaseBackup;

public class RestoreOrderDto
{
    public long Id { get; set; }
    public string DatabaseName { get; set; }
    public string ServerAddress { get; set; }
    public string UserName { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public RestoreOrderStatus Status { get; set; }
    /// <summary>
    /// Read-only text form of Status, recomputed from the enum on each access.
    /// </summary>
    public string StatusText { get => Status.ToString(); }
    public UsnRestoreOrderType Type { get; set; }
    public string TypeText { get => Type.ToString(); }
    public string Description { get; set; }

    /// <summary>
    /// Counts items whose status is Fail; for example, items Done, Fail, Fail give 2.
    /// </summary>
    public int FailDbCount
    {
        get
        {
            var filePaths = this.RestoreOrderItems;

            // The null-conditional call plus ?? 0 returns zero when RestoreOrderItems is unset.
            return filePaths?.Count(op => op.Status == RestoreOrderStatus.Fail) ?? 0;
        }
    }

    public int SuccessDbCount
    {
        get
        {
            var filePaths = this.RestoreOrderItems;

            // Items in any status other than Done or Fail appear in neither this nor FailDbCount,
            // so Fail plus Done can be less than the total.
            return filePaths?.Count(op => op.Status == RestoreOrderStatus.Done) ?? 0;
        }
    }

    public int TotalDbCount
    {
        get
        {
            var filePaths = this.RestoreOrderItems;

            // Counts every item regardless of status, again zero when the collection is null.
            return filePaths?.Count ?? 0;
        }
    }
    /// <summary>
    /// Source for all three counts above; reassigning it changes them immediately.
    /// </summary>
    public ICollection<RestoreOrderItemDto> RestoreOrderItems { get; set; }
}

public class RestoreOrderItemDto
{
    public long CloudFileId { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public RestoreOrderStatus Status { get; set; }
    public string StatusText { get => Status.ToString(); }
    public string FolderPath { get; set; }
    public string MdfPath { get; set; }
    public string LdfPath { get; set; }
    public string Description { get; set; }
    public string DatabaseName { get; set; }
}

public class USNDatabaseDataDto
{
    public string ServerAddress { get; set; } = null!;
    public string DatabaseName { get; set; } = null!;
}
