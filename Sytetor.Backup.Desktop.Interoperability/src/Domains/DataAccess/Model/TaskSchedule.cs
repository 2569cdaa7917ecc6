/*
 * Holds a task's cron string and cloud id, with nullable last and next execution times that may
 * stay empty.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model
{
    public class TaskSchedule : BaseEntity<long>
    {
        public long CloudId { get; set; }

        public DateTime? LastExecutionTime { get; set; }

        public DateTime? NextExecutionTime { get; set; }

        public string CronString { get; set; }
    }
}
