/*
 * One page of UsnDbBackupItemDto rows together with the pagination information for that page.
 */
using System.Collections.Generic;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;

public class UsnDbBackupItemPageInfo
{
    public IEnumerable<UsnDbBackupItemDto> UsnDbBackupItemDto { get; set; }

    public PaginationInformation PaginationInfo { get; set; }
}
