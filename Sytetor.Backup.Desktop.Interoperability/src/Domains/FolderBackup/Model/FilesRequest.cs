/*
 * Combines a pagination request with an IsDeleted flag for listing files, and holds data only.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
    public class FilesRequest
    {
        public PaginationRequest PaginationRequest { get; set; }

        public bool IsDeleted { get; set; }
    }
}
