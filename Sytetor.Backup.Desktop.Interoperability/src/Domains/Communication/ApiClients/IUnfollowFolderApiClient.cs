/*
 * Declares a client for unfollow records: creation ties a folder id to an installation id and
 * returns the record, while deletion takes only the folder id.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Folder;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

public interface IUnfollowFolderApiClient : IServiceClient, IComponent<ICommunicationContext>
{
    Task<UnFollowFolderInfo> CreateAsync(long folderId, long installationId);

    Task<bool> DeleteAsync(long folderId);
}
