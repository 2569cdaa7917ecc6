/*
 * Records, clears, queries and reports file exception history rows kept in a local repository, and
 * passes a summary report to a remote log client. CreateAsync stores a record only when it carries
 * a FileId, and ClearAsync empties the table with one raw SQL command. GetExceptionReportAsync
 * reads the rows from the request day and the day before, keeps the ten most frequent
 * file-and-type pairs, swaps each local file id for that file's cloud id and adds totals.
 * SendFileExceptionAsync forwards such a report unchanged. Each public method runs its body inside
 * TryServiceResponseAsync from the base class.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Constants;

namespace Sytetor.Backup.Desktop.FileSystem.Service
{
    public class FileExceptionHistoryService : ServiceBase<IFileSystemContext>, IFileExceptionHistoryService
    {
        /// <summary>
        /// Holds the exception rows that every method here reads, writes or deletes.
        /// </summary>
        private readonly IDataEntityRepository<FileExceptionHistory, long> _fileExceptionRepository;
        /// <summary>
        /// Used only by the report, to turn a local file id into the file's cloud id.
        /// </summary>
        private readonly IDataEntityRepository<File, long> _fileRepository;
        private readonly IFileExceptionLogApiClientV2 _fileExceptionLogApiClient;

        public FileExceptionHistoryService(ILifetimeScope scope, IDataEntityRepository<FileExceptionHistory, long> fileExceptionRepository, IFileExceptionLogApiClientV2 fileExceptionLogApiClient, IDataEntityRepository<File, long> fileRepository) : base(scope)
        {
            _fileExceptionRepository = fileExceptionRepository;
            _fileExceptionLogApiClient = fileExceptionLogApiClient;
            _fileRepository = fileRepository;
        }

        public async Task<IServiceResponse> CreateAsync(IServiceRequest<FileExceptionHistory> request)
        {
            return await TryServiceResponseAsync<bool>(async () =>
            {
                // A missing record is not an error; the caller gets success and nothing is stored.
                if (request.Data == null)
                    return Context.MessageFactory.CreateServiceResponse<bool>(this, success: true);

                // Records without a file are dropped but still reported as success, which lets the
                // report read FileId.Value without a null check.
                if (!request.Data.FileId.HasValue)
                    return Context.MessageFactory.CreateServiceResponse<bool>(this, success: true);

                await _fileExceptionRepository.CreateAsync(request.Data);

                return Context.MessageFactory.CreateServiceResponse<bool>(this, success: true);
            });
        }

        public async Task<IServiceResponse> ClearAsync(IServiceRequest request)
        {
            return await TryServiceResponseAsync<bool>(async () =>
            {
                Logger.LogDebug("Clearing FileExceptionHistory Started");

                // nameof yields the constant's name, not its value, so the table named in the SQL
                // is the text FileExceptionHistory. The command has no WHERE clause, so every row
                // is removed.
                string command = $"delete from {nameof(DataStoreConstants.FileExceptionHistory)}";
                await _fileExceptionRepository.ExecuteSqlCommandAsync(command);

                Logger.LogDebug("Clearing FileExceptionHistory Finished");

                return Context.MessageFactory.CreateServiceResponse<bool>(this, success: true);
            });
        }

        public async Task<IServiceResponse<FileExceptionApiContractV2?>> GetExceptionReportAsync(IServiceRequest<DateTime> request)
        {
            return await TryServiceResponseAsync<FileExceptionApiContractV2>(async () =>
            {
                DateTime firstDate = request.Data;
                // Only the Date parts are compared below, so the window is two whole calendar
                // days: for a request at any time on day D, rows from all of D and all of D minus
                // one match, whatever their time of day.
                DateTime secondDate = request.Data.AddDays(-1);

                // The File navigation is loaded with these rows.
                var filteredData = await _fileExceptionRepository.QueryAsync(file => (file.CreatedDate.Date == secondDate.Date) || (file.CreatedDate.Date == firstDate.Date), $"{nameof(FileExceptionHistory.File)}");
                // Groups are keyed by file and error type, so one file with two error types gives
                // two entries. Descending order plus Take(10) keeps the ten most frequent pairs.
                // FileExceptionId holds the local FileId here until the loop below replaces it.
                // CreateAsync stores no record without a FileId.
                var list = filteredData.GroupBy(op => new { op.FileId, op.Type }).Select(op =>
                                                                                 new FileExceptionLogApiContractV2
                                                                                 {
                                                                                     FileExceptionId = op.First().FileId.Value,
                                                                                     Count = op.Count(),
                                                                                     Type = Convert.ToInt32(op.First().Type),
                                                                                     Path = op.First().Path
                                                                                 })
                                                                             .OrderByDescending(op => op.Count)
                                                                             .Take(10)
                                                                             .ToList();

                // The FileId placed in FileExceptionId above is replaced here, one repository
                // lookup per item, so at most ten lookups.
                foreach (var item in list)
                {
                    File file = await _fileRepository.GetAsync(item.FileExceptionId);
                    // A file that has no cloud id yet is reported with id 0.
                    item.FileExceptionId = file.CloudId ?? 0;
                }

                // The same two-day window is queried again without the File include. The count is
                // every stored occurrence, not distinct files.
                filteredData = await _fileExceptionRepository.QueryAsync(file => (file.CreatedDate.Date == secondDate.Date) || (file.CreatedDate.Date == firstDate.Date));
                var totalRetriedCount = filteredData.Count();

                var by = await _fileExceptionRepository.QueryAsync(file => (file.CreatedDate.Date == secondDate.Date) || (file.CreatedDate.Date == firstDate.Date));

                // Counts the distinct (FileId, Type) pairs in the whole window, so it can exceed
                // the ten entries kept in the list. Example: three rows for file A with type X and
                // one row for A with type Y give TotalRetriedCount 4 and TotalFileCount 2.
                var totalFileCount = by.GroupBy(op => new { op.FileId, op.Type }).Count();
                FileExceptionApiContractV2 value = new FileExceptionApiContractV2
                {
                    TotalRetriedCount = totalRetriedCount,
                    TotalFileCount = totalFileCount,
                    Exceptions = list
                };
                return value;
            });
        }

        public async Task<IServiceResponse> SendFileExceptionAsync(IServiceRequest<FileExceptionApiContractV2?> request)
        {
            return await TryServiceResponseAsync<IServiceResponse>(async () =>
            {
                // The report is passed on as given, including a null Data.
                await _fileExceptionLogApiClient.CreateAsync(request.Data);
                
                // The null is the inner result that TryServiceResponseAsync wraps; callers learn
                // only success or failure.
                return null;
            });
        }


        public async Task<IServiceResponse<List<FileExceptionHistory>?>> QueryAsync(IServiceRequest<FileExceptionHistoryQueryModel> request)
        {
            return await TryServiceResponseAsync<List<FileExceptionHistory>?>(async () =>
            {
                var data = request.Data;
                // Rows match on exact equality with a coordinate built from the activity date and
                // group. A row saved with a different date or group therefore never matches.
                double activityCoordinate = data.ActivityDate.GenerateCoordinate(default, data.ActivityGroup);
                long? fileId = data.FileId;
                FileExpcetionType? type = data.Type;
                var messageType = data.Activity;
                // Each null filter value turns its condition into a wildcard. For example, with
                // FileId null and Type set, the query returns every file's rows of that type at
                // the coordinate.
                var query = from item in await _fileExceptionRepository.QueryAsync(item => (
                    (item.ActivityCoordinate == activityCoordinate) &&
                    (item.FileId == fileId || fileId == null) &&
                    (item.Type == type || type == null) &&
                    (item.Activity == messageType || messageType == null)
                ), $"{nameof(FileExceptionHistory.File)}")
                            select item;

                return query.ToList();
            });
        }

        public async Task<IServiceResponse<List<FileExceptionHistory>?>> QueryPagedAsync(IServiceRequest<FileExceptionHistoryPagedQueryModel> request)
        {
            return await TryServiceResponseAsync<List<FileExceptionHistory>?>(async () =>
            {
                var data = request.Data;
                // Uses the same filter rules as QueryAsync above, then returns one page of the
                // result.
                double activityCoordinate = data.ActivityDate.GenerateCoordinate(default, data.ActivityGroup);
                long? fileId = data.FileId;
                FileExpcetionType? type = data.Type;
                var messageType = data.Activity;
                var query = from item in await _fileExceptionRepository.QueryLazyAsync(item => (
                    (item.ActivityCoordinate == activityCoordinate) &&
                    (item.FileId == fileId || fileId == null) &&
                    (item.Type == type || type == null) &&
                    (item.Activity == messageType || messageType == null)
                ), $"{nameof(FileExceptionHistory.File)}")
                            select item;

                // Page is 1-based. With Page 3 and PerPage 20, rows 41 to 60 are returned: 40 are
                // skipped and 20 are taken. A page past the end gives an empty list.
                return query.Skip((data.Page - 1) * data.PerPage).Take(data.PerPage).ToList();
            });
        }
    }
}
