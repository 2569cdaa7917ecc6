/*
 * Stores a scheduled task with its cloud id, its type and status lookups, its schedule and its
 * parameter list. Each navigation property has a matching id column.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

public class TaskBase : BaseEntity<long>
{
    public long CloudId { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public long TaskTypeId { get; set; }
    public virtual Lookup TaskType { get; set; }
    public long TaskScheduleId { get; set; }
    public virtual TaskSchedule TaskSchedule { get; set; }
    public bool IsEnabled { get; set; }
    public virtual ICollection<TaskParameter> TaskParameters { get; set; }
    public virtual Lookup StatusType { get; set; }
    public long StatusTypeId { get; set; }

    /// <summary>
    /// TaskParameters starts as an empty list, so code can add parameters to a new task without a
    /// null check.
    /// </summary>
    public TaskBase()
    {
        this.TaskParameters = new List<TaskParameter>();
    }
}
