/*
 * Handle for a deferred batch of versions, known by a long Id, with calls to finish each version,
 * by File or by Guid, and to finish the task as a whole.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Component
{
    public interface IDeferredVersionTask
    {
        long Id { get; }
        IList<VersionInfo> Versions { get; }
        void FinishVersionExecution(File file);
        void FinishVersionExecution(Guid uuid);
        void FinishTaskExecution();
    }
}
