/*
 * Filters, search text, paging and sorting for listing backup items; this class does not check the
 * SortField and SortOrder strings.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

public class DatabaseBackupItemRequest
{
    public BackupStatusType BackupStatusType { get; set; }
    public LastBackupStatusType LastBackupStatusType { get; set; }
    public string SearchWord { get; set; }
    public PaginationRequest PaginationRequest { get; set; }
    public string SortField { get; set; }
    public string SortOrder { get; set; }
}
