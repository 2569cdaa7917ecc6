/*
 * Declares the archive service. StartAsync and StopAsync control it, and ArchiveAsync takes a
 * string payload. Archives are read one at a time by a long key, or all at once as a list of
 * ArchiveInfo.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Services;

public interface IArchiveService : IService<IArchiveContext>
{
  Task<IServiceResponse<bool>> StartAsync();
  Task<IServiceResponse<bool>> StopAsync();
  Task<IServiceResponse<bool>> ArchiveAsync(IServiceRequest<string> request);
  Task<IServiceResponse<ArchiveInfo>> GetArchiveAsync(IServiceRequest<long> request);
  Task<IServiceResponse<List<ArchiveInfo>>> GetAllArchiveAsync();
}
