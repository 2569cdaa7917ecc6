/*
 * Requests one page and defaults to page one with fifty items.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;

public class PaginationRequest
{
    public int Page { get; set; } = 1;
    
    public int PerPage { get; set; } = 50;
}
