using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Factories;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Contexts;

/// <summary>
/// Context of the task scheduling domain, tied to its object, message and event factories.
/// </summary>
public interface ITaskSchedulingContext : IContext<ITaskSchedulingObjectFactory, ITaskSchedulingMessageFactory, ITaskSchedulingEventFactory>
{
}
