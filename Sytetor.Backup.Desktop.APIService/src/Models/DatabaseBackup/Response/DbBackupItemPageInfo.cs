/*
 * One page of database backup items paired with its PaginationInfo.
 */
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Response
{
    public class DbBackupItemPageInfo
    {
        public IEnumerable<DatabaseBackupItemDto> DbBackupItemDto { get; set; }
        public PaginationInfo PaginationInfo { get; set; }
    }
}
