/*
 * Paging input for task history, with an optional DatabaseBackupTaskId naming one task.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;

#nullable enable

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

public class DatabaseBackupTaskHistoryRequest
{
    public PaginationRequest PaginationRequest { get; set; } 
    public long? DatabaseBackupTaskId { get; set; } 
}
