/*
 * Names one database of a backup task; its id may be absent.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Automatization;

public class AutomatizationDatabaseBackupItemSummaryDto
{
    public long DatabaseBackupTaskId { get; set; }
    public long? DatabaseId { get; set; }
    public string DatabaseName { get; set; }
}
