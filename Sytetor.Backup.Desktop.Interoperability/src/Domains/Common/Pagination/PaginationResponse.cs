/*
 * Pairs one page of objects with the pagination information that describes it.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;

public class PaginationResponse<T>
{    
    public IEnumerable<T> Objects { get; set; }
    
    public PaginationInformation PaginationInfo { get; set; }
}
