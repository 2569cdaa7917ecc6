/*
 * One page of USN backup item rows together with its pagination information.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;

public class UsnDbBackupItemPageInfo
{
    public IEnumerable<UsnDbBackupItemDto> UsnDbBackupItemDto { get; set; }
    public PaginationInformation PaginationInfo { get; set; }
}
