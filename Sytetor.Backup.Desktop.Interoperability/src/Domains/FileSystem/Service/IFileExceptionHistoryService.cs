using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;

using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using System;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service
{
    /// <summary>
    /// Represents a service that will manage file exception history.
    /// 
    /// Standard pattern : "Pull"
    /// The process logic : 
    ///     1) store the exception locally
    ///     2) get the exception report
    ///     3) send the report to cloud
    ///     4) clear the current history
    ///     
    /// </summary>
    public interface IFileExceptionHistoryService : IService<IFileSystemContext>
    {
        /// <summary>
        /// Stores one exception record locally; this is step 1 of the pull cycle described above.
        /// </summary>
        Task<IServiceResponse> CreateAsync(IServiceRequest<FileExceptionHistory> request);

        /// <summary>
        /// Clears the stored history and belongs last in the cycle, after the report has been sent,
        /// or the pending exceptions are lost.
        /// </summary>
        Task<IServiceResponse> ClearAsync(IServiceRequest request);

        /// <summary>
        /// The DateTime payload is the point in time the report is built from.
        /// </summary>
        Task<IServiceResponse<FileExceptionApiContractV2>> GetExceptionReportAsync(IServiceRequest<DateTime> request);
        /// <summary>
        /// Sends a report built by GetExceptionReportAsync to the cloud; history is cleared only
        /// afterwards through ClearAsync.
        /// </summary>
        Task<IServiceResponse> SendFileExceptionAsync(IServiceRequest<FileExceptionApiContractV2> request);
    }
}
