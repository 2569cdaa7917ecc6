/*
 * Reuses ServiceMessageFactory unchanged as the task-scheduling message factory behind
 * ITaskSchedulingMessageFactory.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Factories;

namespace Sytetor.Backup.Desktop.TaskScheduling.Factories;

public class TaskSchedulingMessageFactory : ServiceMessageFactory, ITaskSchedulingMessageFactory
{
}
