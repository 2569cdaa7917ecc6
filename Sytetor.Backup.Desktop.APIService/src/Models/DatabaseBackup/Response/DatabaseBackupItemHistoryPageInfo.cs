/*
 * One page of database backup history rows together with the PaginationInfo that describes that
 * page.
 */
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Response
{
    public class DatabaseBackupItemHistoryPageInfo
    {
        public IEnumerable<DatabaseBackupItemHistoryDto> DatabaseBackupItemHistoriesDto { get; set; }
        public PaginationInfo PaginationInfo { get; set; }
    }
}
