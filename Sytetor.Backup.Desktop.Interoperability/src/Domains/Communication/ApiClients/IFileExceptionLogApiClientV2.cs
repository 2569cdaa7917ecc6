/*
 * Takes a FileExceptionApiContractV2 and returns only a Task, with no contract back.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients
{
    public interface IFileExceptionLogApiClientV2
    {
        Task CreateAsync(FileExceptionApiContractV2 apiContract);
    }
}
