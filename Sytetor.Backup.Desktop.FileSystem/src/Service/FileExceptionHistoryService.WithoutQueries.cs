/*
 * Records, clears, summarizes and uploads file exception history entries. Each public method runs
 * its work inside the base class's TryServiceResponseAsync and builds replies through the
 * context's message factory. CreateAsync and ClearAsync write to the exception repository, and
 * GetExceptionReportAsync reads from it. GetExceptionReportAsync also maps local file ids to cloud
 * ids through the file repository. The contract it returns has the shape that
 * SendFileExceptionAsync hands to the API client, so a caller can build a report and then send it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;

namespace Sytetor.Backup.Desktop.FileSystem.Service;

public class FileExceptionHistoryService : Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service.ServiceBase<Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context.IFileSystemContext>, Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service.IFileExceptionHistoryService, Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service.IService<Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context.IFileSystemContext>, Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.IComponent<Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context.IFileSystemContext>, Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.IComponent, System.IDisposable, System.IAsyncDisposable
{
	/// <summary>
	/// Holds the exception entries themselves; every method except SendFileExceptionAsync reads or
	/// writes this store.
	/// </summary>
	private readonly Sytetor.Backup.Desktop.Interoperability.Base.Repository.IDataEntityRepository<Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.FileExceptionHistory, long> _fileExceptionRepository;
	/// <summary>
	/// Used only in the report, to turn a local file id into the file's cloud id.
	/// </summary>
	private readonly Sytetor.Backup.Desktop.Interoperability.Base.Repository.IDataEntityRepository<Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File, long> _fileRepository;
	private readonly Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients.IFileExceptionLogApiClientV2 _fileExceptionLogApiClient;
	public FileExceptionHistoryService(Autofac.ILifetimeScope scope, Sytetor.Backup.Desktop.Interoperability.Base.Repository.IDataEntityRepository<Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.FileExceptionHistory, long> fileExceptionRepository, Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients.IFileExceptionLogApiClientV2 fileExceptionLogApiClient, Sytetor.Backup.Desktop.Interoperability.Base.Repository.IDataEntityRepository<Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File, long> fileRepository)
		: base(scope)
	{
		_fileExceptionRepository = fileExceptionRepository;
		_fileExceptionLogApiClient = fileExceptionLogApiClient;
		_fileRepository = fileRepository;
	}
	public async Task<Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service.IServiceResponse> CreateAsync(Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service.IServiceRequest<Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.FileExceptionHistory> request)
	{
		return await TryServiceResponseAsync<bool>(async () =>
		{
			// A missing payload is not an error here: the call still reports success with true,
			// but nothing is stored.
			if (request.Data == null)
			{
				return base.Context.MessageFactory.CreateServiceResponse(this, true);
			}
			// Entries without a file id are dropped silently but still answered with true. This
			// keeps every stored row groupable by file in the report.
			if (!request.Data.FileId.HasValue)
			{
				return base.Context.MessageFactory.CreateServiceResponse(this, true);
			}
			await _fileExceptionRepository.CreateAsync(request.Data);
			return base.Context.MessageFactory.CreateServiceResponse(this, true);
		});
	}
	public async Task<Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service.IServiceResponse> ClearAsync(Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service.IServiceRequest request)
	{
		return await TryServiceResponseAsync<bool>(async () =>
		{
			base.Logger.LogDebug("Clearing FileExceptionHistory Started");
			// Raw SQL with no filter removes every row, not only the window the report reads.
			string sql = "delete from FileExceptionHistory";
			await _fileExceptionRepository.ExecuteSqlCommandAsync(sql);
			base.Logger.LogDebug("Clearing FileExceptionHistory Finished");
			return base.Context.MessageFactory.CreateServiceResponse(this, true);
		});
	}
	/// <summary>
	/// Builds the report for the request date and the day before: the ten most frequent (file,
	/// type) groups plus overall totals.
	/// </summary>
	public async Task<Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service.IServiceResponse<Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.FileExceptionApiContractV2>> GetExceptionReportAsync(Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service.IServiceRequest<DateTime> request)
	{
		return await TryServiceResponseAsync(async delegate
		{
			DateTime firstDate = request.Data;
			// The window is two calendar days: the request day D and D minus one. Only the date
			// part is compared, so the time of day in the request does not matter.
			DateTime secondDate = request.Data.AddDays(-1.0);
			IEnumerable<FileExceptionHistory> source = await _fileExceptionRepository.QueryAsync((FileExceptionHistory file) => file.CreatedDate.Date == secondDate.Date || file.CreatedDate.Date == firstDate.Date, "File");
			// Rows are grouped by the pair (FileId, Type) and ordered by group size, and at most
			// ten groups are kept. Suppose file 5 has three entries of type A and one of type B,
			// and file 7 has two of type A. That gives three groups, with counts 3, 2 and 1, in
			// that order.
			List<FileExceptionLogApiContractV2> list = (from fileGroup in source.GroupBy(delegate(FileExceptionHistory history)
				{
					return new { history.FileId, history.Type };
				})
				select new FileExceptionLogApiContractV2
				{
					// FileId, Type and Path come from the first row of each group. FileId and Type
					// are the same across a group by construction.
					FileExceptionId = fileGroup.First().FileId.Value,
					Count = fileGroup.Count(),
					Type = Convert.ToInt32(fileGroup.First().Type),
					Path = fileGroup.First<FileExceptionHistory>().Path
				} into exception
				orderby exception.Count descending
				select exception).Take(10).ToList();
			// At this point FileExceptionId still holds the local file id, and this loop replaces
			// it with the cloud id, one repository lookup per listed group.
			foreach (FileExceptionLogApiContractV2 item in list)
			{
				Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File localFile = await _fileRepository.GetAsync(item.FileExceptionId, new string[0]);
				// A file with no cloud id is reported as 0.
				item.FileExceptionId = localFile.CloudId ?? 0;
			}
			// These are totals over the whole window, not just the ten listed groups. They are
			// fetched again rather than taken from source. In the example above this count is 6
			// rows.
			int totalRetriedCount = (await _fileExceptionRepository.QueryAsync((FileExceptionHistory file) => file.CreatedDate.Date == secondDate.Date || file.CreatedDate.Date == firstDate.Date)).Count();
			// This counts distinct (FileId, Type) pairs across the window, which is 3 in the
			// example above, even when more than ten groups exist.
			int totalFileCount = (from fileGroup in (await _fileExceptionRepository.QueryAsync((FileExceptionHistory file) => file.CreatedDate.Date == secondDate.Date || file.CreatedDate.Date == firstDate.Date)).GroupBy(delegate(FileExceptionHistory history)
				{
					return new { history.FileId, history.Type };
				})
				select fileGroup).Count();
			return new FileExceptionApiContractV2
			{
				TotalRetriedCount = totalRetriedCount,
				TotalFileCount = totalFileCount,
				Exceptions = list
			};
		});
	}
	public async Task<Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service.IServiceResponse> SendFileExceptionAsync(Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service.IServiceRequest<Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.FileExceptionApiContractV2> request)
	{
		return await TryServiceResponseAsync<Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service.IServiceResponse>(async delegate
		{
			// The payload is passed through unchanged. The delegate supplies no response of its
			// own, so what the caller receives is decided by TryServiceResponseAsync.
			await _fileExceptionLogApiClient.CreateAsync(request.Data);
			return null;
		});
	}
}
