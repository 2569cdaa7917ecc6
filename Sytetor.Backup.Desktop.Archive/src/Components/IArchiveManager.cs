/*
 * Declares the asynchronous operations of a component bound to an archive context: listing archive
 * info, fetching one archive by its cloud id, archiving a native path, and cancelling or
 * continuing without naming a target.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;

namespace Sytetor.Backup.Desktop.Archive.Components;

public interface IArchiveManager : IComponent<IArchiveContext>
{
    Task<IEnumerable<ArchiveInfo>> GetAllArchivesAsync();
    
    Task<ArchiveInfo> GetArchiveAsync(long archiveCloudId);
    
    Task ArchiveAsync(string nativePath);
    
    Task CancelArchiveAsync();
    
    Task ContinueArchiveAsync();
}
