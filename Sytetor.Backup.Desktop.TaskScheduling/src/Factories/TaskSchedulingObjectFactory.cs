/*
 * Reuses ObjectFactory unchanged as the task-scheduling object factory behind
 * ITaskSchedulingObjectFactory.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Factories;

namespace Sytetor.Backup.Desktop.TaskScheduling.Factories;

public class TaskSchedulingObjectFactory : ObjectFactory, ITaskSchedulingObjectFactory
{
}
