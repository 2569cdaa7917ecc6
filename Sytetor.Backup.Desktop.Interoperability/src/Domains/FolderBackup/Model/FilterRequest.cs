/*
 * Holds a listing filter: a folder id, whether to recurse, a filter type, a search word and the
 * page to fetch.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
    public class FilterRequest
    {
        public long FolderId { get; set; }

        public bool Recursive { get; set; }

        public FilterType Type { get; set; }

        public string SearchWord { get; set; }

        public PaginationRequest PaginationRequest { get; set; }
    }
}
