/*
 * Exposes archive operations as service calls by passing them to an archive manager and wrapping
 * each result with the context's message factory. A repository of temporary archive entries, each
 * flagged as uploaded or not, provides progress counts and decides whether starting resumes
 * earlier work. Only ArchiveAsync catches failures, logging them and answering false; the other
 * calls let exceptions propagate.
 */
using Autofac;

using Microsoft.Extensions.Logging;

using Sytetor.Backup.Desktop.Archive.Components;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.Archive.Services
{
    public class ArchiveService : ServiceBase<IArchiveContext>, IArchiveService
    {
        private readonly IDataEntityRepository<TempArchive, long> _repo;
        private readonly IArchiveManager _archiveManager;
        public ArchiveService(
            ILifetimeScope lifetimeScope,
            IArchiveManager archiveManager,
            IDataEntityRepository<TempArchive, long> repo
            )
            : base(lifetimeScope)
        {
            _archiveManager = archiveManager;
            _repo = repo;
        }

        public async Task<IServiceResponse<bool>> ArchiveAsync(IServiceRequest<string> request)
        {
            Logger.LogDebug("ArchiveAsync called");
            try
            {
                // Awaiting inside the try means a failure to start archiving is logged and becomes
                // a false response instead of an exception.
                await _archiveManager.ArchiveAsync(request.Data);
                return Context.MessageFactory.CreateServiceResponse(this, true);
            }
            catch (Exception ex)
            {
                Logger.LogError("Archiving could not be started. " + ex.Message, ex);
            }

            return Context.MessageFactory.CreateServiceResponse(this, false);
        }

        public async Task<IServiceResponse<List<ArchiveInfo>>> GetAllArchiveAsync()
        {
            Logger.LogDebug("GetAllArchiveAsync called");
            return Context.MessageFactory.CreateServiceResponse(this, (await _archiveManager.GetAllArchivesAsync()).ToList());
        }

        public async Task<IServiceResponse<ArchiveInfo>> GetArchiveAsync(IServiceRequest<long> request)
        {
            Logger.LogDebug("GetArchiveAsync called");
            var archiveResponse = Context.MessageFactory.CreateServiceResponse(this, await _archiveManager.GetArchiveAsync(request.Data));
            // TotalFile counts every stored entry and CurrentFile counts those marked uploaded, so
            // 10 entries with 4 uploaded report 4 of 10.
            archiveResponse.Data.TotalFile = _repo.GetAllAsync().Result.Count();
            archiveResponse.Data.CurrentFile = _repo.GetAllAsync().Result.Where(x => x.IsUploaded).Count();
            return archiveResponse;
        }

        public async Task<IServiceResponse<bool>> StartAsync()
        {
            // Leftover entries mean an earlier archive did not finish, so start resumes it; with
            // an empty repository nothing starts and the answer is still true.
            if ((await _repo.GetAllAsync()).FirstOrDefault() != null)
            {
                await _archiveManager.ContinueArchiveAsync();
            }
            return Context.MessageFactory.CreateServiceResponse(this, true);
        }

        public async Task<IServiceResponse<bool>> StopAsync()
        {
            // The answer is true whenever cancellation returns without throwing.
            await _archiveManager.CancelArchiveAsync();
            return Context.MessageFactory.CreateServiceResponse(this, true);
        }
    }
}
