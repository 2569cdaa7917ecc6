/*
 * Event pairing a task record with a success flag; the inherited Clone copies it memberwise,
 * sharing the same task record.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models
{
    public class TaskSchedulingEvent : EventBase
    {
        public Interoperability.Domains.DataAccess.Model.TaskBase TaskBase { get; set; }
        public bool IsSucceeded { get; set; }
    }
}
