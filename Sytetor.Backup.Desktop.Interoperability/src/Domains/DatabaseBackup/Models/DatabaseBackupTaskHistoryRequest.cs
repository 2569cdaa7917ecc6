/*
 * Paging request for task history, with an optional task id that may be left null.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

public class DatabaseBackupTaskHistoryRequest
{
    public PaginationRequest PaginationRequest { get; set; }
    public long? DatabaseBackupTaskId { get; set; }
}
