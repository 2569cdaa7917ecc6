/*
 * Binds the task-scheduling domain's object, message and event factory interfaces to ContextBase
 * and passes the Autofac lifetime scope straight through to the base constructor.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Factories;

namespace Sytetor.Backup.Desktop.TaskScheduling.Contexts;

public class TaskSchedulingContext : ContextBase<ITaskSchedulingObjectFactory, ITaskSchedulingMessageFactory, ITaskSchedulingEventFactory>, ITaskSchedulingContext
{
    public TaskSchedulingContext(ILifetimeScope lifetimeScope) : base(lifetimeScope)
    {
    }
}
