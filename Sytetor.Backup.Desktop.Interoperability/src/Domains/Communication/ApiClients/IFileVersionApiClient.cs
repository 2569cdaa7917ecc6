/*
 * Declares the cloud file version client, a service client and communication component. Create,
 * update and delete each pair the owning File with a FileVersion, while restore takes the version
 * by id. Create and update return FileVersionInfo; delete and restore return a bool.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients
{
    using Base.Encapsulation.Component;
    using DataAccess.Model;
    using FileSystem.Model;
    using Model;
    using Model.ApiContract.File;

    public interface IFileVersionApiClient : IServiceClient, IComponent<ICommunicationContext>
    {
        Task<FileVersionInfo> CreateFileVersionAsync(File file, FileVersion fileVersion);
        Task<FileVersionInfo> UpdateFileVersionAsync(File file, FileVersion fileVersion);
        Task<bool> DeleteFileVersionAsync(File file, FileVersion fileVersion);
        Task<bool> RestoreFileVersionAsync(File file, long fileVersionId);
    }
}
