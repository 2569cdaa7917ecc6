/*
 * Filter and paging input for listing database backup items: a backup status type, a last backup
 * status type and an optional search word.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;

#nullable enable
namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

public class DatabaseBackupItemRequest
{
    public BackupStatusType BackupStatusType { get; set; }

    public LastBackupStatusType LastBackupStatusType { get; set; }
    public string? SearchWord { get; set; }
    public PaginationRequest PaginationRequest { get; set; }
}
