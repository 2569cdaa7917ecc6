/*
 * Declares a single shell query. It takes a string payload and answers with the instant-sync
 * status of a filesystem entry, wrapped in a service response.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;

public interface IShellService : IService<IApplicationManagerContext>
{
  Task<IServiceResponse<FilesystemEntryInstantSyncStatus>> GetInstantSyncStatusAsync(IServiceRequest<string> request);
}
