/*
 * Returns one page of file records for either live or deleted files, together with paging
 * information. A scoped repository fetches the page, a separate repository counts the matching
 * records, and the context's object factory combines both into the response.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System.Threading.Tasks;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.FolderBackup.Components
{
    public partial class FileManager : ComponentBase<IFolderBackupContext>, IFileManager, IExceptionProcessor<File>
    {
        public async Task<PaginationResponse<File>> GetPageAsync(PaginationRequest paginationRequest, bool isDeleted)
        {
            // In deleted mode a file must have both DeletedAt and SynchedAt set, so a deleted but
            // unsynched file appears in neither listing.
            var result = await
                _fileRepositoryFactory.ScopeAsync(fileRepository =>
                    fileRepository.GetPageAsync(
                        paginationRequest.Page,
                        paginationRequest.PerPage,
                        f => isDeleted ? f.DeletedAt != null && f.SynchedAt != null : f.DeletedAt == null,
                        f => f.Id));

            int totalRecords;
            // Each count predicate mirrors the page filter above; changing one without the other
            // makes the total disagree with the returned rows.
            if (isDeleted)
                totalRecords = await _fileRepository.CountAsync(f => f.DeletedAt != null && f.SynchedAt != null);

            else
                totalRecords = await _fileRepository.CountAsync(f => f.DeletedAt == null);

            // The requested page and size pass through unchanged and are not checked against
            // totalRecords.
            var pagination = Context.ObjectFactory.CreatePaginationInformation(
                paginationRequest.Page,
                paginationRequest.PerPage,
                totalRecords);

            var response = Context.ObjectFactory.CreateFilesPageResponse(result, pagination);

            return response;
        }
    }
}
