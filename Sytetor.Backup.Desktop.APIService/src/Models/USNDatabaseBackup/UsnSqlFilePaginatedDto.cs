/*
 * Wraps a sequence of SQL file items in the shared API response type and attaches pagination
 * information for the returned page.
 */
using System.Collections.Generic;
using Sytetor.Backup.Desktop.APIService.Models.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.UsnFile;

namespace Sytetor.Backup.Desktop.APIService.Models.USNDatabaseBackup;

public class UsnSqlFilePaginatedDto : ApiResponse<IEnumerable<UsnSqlFileItem>>
{
    public PaginationInformation PaginationInfo { get; set; }
}
