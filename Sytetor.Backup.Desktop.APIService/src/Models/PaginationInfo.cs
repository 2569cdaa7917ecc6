/*
 * Describes one page of results: total record count, page number and page size.
 */
namespace Sytetor.Backup.Desktop.APIService.Models;

public class PaginationInfo
{
    /// <summary>
    /// The total is a long while the page fields are ints.
    /// </summary>
    public long TotalRecords { get; set; }
    public int Page { get; set; }
    public int PerPage { get; set; }
    
}
