/*
 * Creates deferred version tasks from a set of files, looks them up by a long key, and finishes or
 * clears their work by version or by task id.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Component
{
    public interface IDeferredVersionTaskHandler
    {
        Task<IDeferredVersionTask> InitializeUsnBackupAsync(IEnumerable<File> files, CancellationToken ct = default);
        IDeferredVersionTask GetDeferredVersionSet(long data);
        void FinishVersionExecution(File file);
        void FinishVersionExecution(Guid uuid);
        void FinishTaskExecution(long taskId);
        Task ClearExecutionData(long taskId);
    }
}
