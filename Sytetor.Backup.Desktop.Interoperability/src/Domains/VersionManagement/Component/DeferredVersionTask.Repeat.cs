/*
 * Holds an id and a list of version entries, and passes every completion call to the handler given
 * in the constructor, keeping no completion state of its own.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using System;
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Component
{
    public class DeferredVersionTask : IDeferredVersionTask
    {
        private readonly IDeferredVersionTaskHandler _deferredVersionSetHandler;

        public virtual IList<VersionInfo> Versions { get; } = new List<VersionInfo>();

        public DeferredVersionTask(long id, IDeferredVersionTaskHandler handler)
        {
            Id = id;
            this._deferredVersionSetHandler = handler;
        }

        public long Id { get; }

        public void FinishVersionExecution(File file) => _deferredVersionSetHandler.FinishVersionExecution(file);
        public void FinishVersionExecution(Guid nativeBackupUuid) => _deferredVersionSetHandler.FinishVersionExecution(nativeBackupUuid);
        /// <summary>
        /// Sends this task's own Id, so the handler learns which task finished.
        /// </summary>
        public void FinishTaskExecution() => _deferredVersionSetHandler.FinishTaskExecution(Id);
    }
}
