/*
 * One page of UsnDatabaseBackupItemHistoryDto rows with the PaginationInfo for that page.
 */
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Response
{
    public class UsnDbBackupHistoryPageInfo
    {
        public IEnumerable<UsnDatabaseBackupItemHistoryDto> UsnDatabaseBackupItemHistoryDto { get; set; }
        public PaginationInfo PaginationInfo { get; set; }
    }
}
