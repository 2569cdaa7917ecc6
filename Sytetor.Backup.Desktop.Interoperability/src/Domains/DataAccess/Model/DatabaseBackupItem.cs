using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model
{
    /// <summary>
    /// One database within a backup task. CloudId links this local row to its record on the server.
    /// </summary>
    public class DatabaseBackupItem : BaseEntity<long>
    {
        public long CloudId { get; set; }

        public long DatabaseBackupTaskId { get; set; }
        public virtual DatabaseBackupTask DatabaseBackupTask { get; set; }

        /// <summary>
        /// Stays null until a backup file has been linked for this database.
        /// </summary>
        public long? BackupFileId { get; set; }
        public virtual File BackupFile { get; set; }

        public string DbName { get; set; }
        public DateTime? LastExecutionTime { get; set; }
        public bool IsBackupEnabled { get; set; }
        public string LastErrorMessage { get; set; }

        public long StatusTypeId { get; set; }
        public virtual Lookup StatusType { get; set; }
        public DateTime StatusDate { get; set; }

        public string OriginalPath { get; set; }

        /// <summary>
        /// The NotMapped values below live only in memory and start at zero every time the row is
        /// loaded.
        /// </summary>
        [NotMapped]
        public int BackupRetryNumber { get; set; } // Run-time data

        [NotMapped]
        public int LastLocalBackupDuration { get; set; } // Run-time data

        /// <summary>
        /// Whether the last run found the database encrypted, and the run before it; null when it
        /// could not be told.
        /// </summary>
        [NotMapped]
        public bool? IsEncrypted { get; set; } // Run-time data

        [NotMapped]
        public bool? WasEncrypted { get; set; } // Run-time data
    }
}
