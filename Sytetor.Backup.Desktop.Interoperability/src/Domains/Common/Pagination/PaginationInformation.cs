/*
 * Page metadata: the current page, the page size, the total record count and the last page.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;

public class PaginationInformation
{    
    public int Page { get; set; }
    
    public int PerPage { get; set; }
    
    public long TotalRecords { get; set; }
    
    public int LastPage { get; set; }
}
