/*
 * Identified task that holds a list of version records and passes all completion work to an
 * injected handler. Finishing a single version is forwarded either by file or by native backup
 * UUID, and finishing the whole task passes the task's own Id.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using System;
using System.Collections.Generic;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Component
{
    public class DeferredVersionTask : IDeferredVersionTask
    {
        private readonly IDeferredVersionTaskHandler _deferredVersionSetHandler;

        public DeferredVersionTask(long id, IDeferredVersionTaskHandler handler)
        {
            Id = id;
            _deferredVersionSetHandler = handler;
        }

        public long Id { get; }
        /// <summary>
        /// Starts empty and has no setter, so callers add versions to this same list; because it is
        /// virtual, a subclass may supply its own list.
        /// </summary>
        public virtual IList<VersionInfo> Versions { get; } = new List<VersionInfo>();

        public void FinishVersionExecution(File file)
        {
            _deferredVersionSetHandler.FinishVersionExecution(file);
        }

        public void FinishVersionExecution(Guid nativeBackupUuid)
        {
            _deferredVersionSetHandler.FinishVersionExecution(nativeBackupUuid);
        }

        public void FinishTaskExecution()
        {
            _deferredVersionSetHandler.FinishTaskExecution(Id);
        }
    }
}
