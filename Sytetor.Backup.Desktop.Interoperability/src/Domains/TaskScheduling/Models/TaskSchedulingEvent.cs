/*
 * Event payload reporting whether a scheduled task, given as its TaskBase object, succeeded.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models
{
    public class TaskSchedulingEvent: EventBase
    {
        public TaskBase TaskBase { get; set; }

        public  bool IsSucceeded { get; set; }
    }
}
