using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;

using System.Collections.Generic;
using System.Threading.Tasks;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service
{
    /**
    
        Search Service

        Search only in the synched metadata , No local FS events needed

        Why ?
        - we have to pervasively know where a file is at any time 
        - we have to provide valuable information to the user about the version of the file, path, etc
        - we have to provide a Search query interface
        - we have to let external services to query for files


    */
    public interface IFileSystemSearchService : IService<IFileSystemContext>
    {
        /// <summary>
        /// Queries only synched metadata, so results can lag the live file system.
        /// </summary>
        Task<IServiceResponse<IEnumerable<File>>> SearchAsync(IServiceRequest<Model.IFileSystemSearchRequestData> request);
    }
}
