/*
 * One recorded backup run of a database item, holding its start time, duration, length, progress
 * and description, with status and row-status lookups.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model
{

    public class DbBackupHistory : BaseEntity<long>
    {
        public long CloudId { get; set; }
        /// <summary>
        /// Unlike RowStatusType, no foreign-key property is declared for StatusType, so EF Core
        /// keeps its key as a shadow property by convention.
        /// </summary>
        public virtual Lookup StatusType { get; set; }
        public long DatabaseBackupItemId { get; set; }
        public virtual DatabaseBackupItem DatabaseBackupItem { get; set; }
        public DateTime StartTime { get; set; }
        public long Duration { get; set; }
        public long Length { get; set; }
        public string Description { get; set; }
        public double Progress { get; set; }
        public virtual Lookup RowStatusType { get; set; }
        public long RowStatusTypeId { get; set; }
    }
}
