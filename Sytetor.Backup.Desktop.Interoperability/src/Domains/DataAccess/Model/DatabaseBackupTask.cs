/*
 * An Entity Framework entity for one database backup task. It holds the server type, address,
 * credentials and database file path the task connects with, a flag for picking up new databases,
 * a temporary directory and a status with a completed-and-total text. It links to a generic task
 * row through TaskId and to lookup rows for server type and status.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model
{
    public class DatabaseBackupTask : BaseEntity<long>
    {
        public long CloudId { get; set; }

        public long TaskId { get; set; }
        public virtual TaskBase Task { get; set; }

        public long ServerTypeId { get; set; }
        public virtual Lookup ServerType { get; set; }
        public string ServerAddress { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string DatabaseFilePath { get; set; }

        public bool BackupNewDbs { get; set; }

        public string BackupTempDirectory { get; set; }

        public long StatusTypeId { get; set; }
        public virtual Lookup StatusType { get; set; }
        public string CompletedAndTotal { get; set; }

        /// <summary>
        /// Nullable, so a task that has never finished a run can carry no duration rather than a
        /// zero TimeSpan.
        /// </summary>
        public TimeSpan? LastExecutionDuration { get; set; }

        /// <summary>
        /// NotMapped, so the context of the current run lives only on this instance in memory and
        /// is gone when the task is read again from the database.
        /// </summary>
        [NotMapped]
        public DatabaseBackupTaskExecutionContext CurrentExecutionContext { get; set; } // Run-time cache
    }
}
