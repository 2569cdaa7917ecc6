/*
 * Sends a file exception log contract and gets the same contract type back.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients
{
    public interface IFileExceptionLogApiClient
    {
        Task<FileExceptionLogApiContract> CreateAsync(FileExceptionLogApiContract apiContract);
    }
}
