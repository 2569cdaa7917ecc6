/*
 * Reuses EventFactory unchanged as the task-scheduling event factory behind
 * ITaskSchedulingEventFactory.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Factories;

namespace Sytetor.Backup.Desktop.TaskScheduling.Factories;

public class TaskSchedulingEventFactory : EventFactory, ITaskSchedulingEventFactory
{
}
