using Sytetor.Backup.Desktop.Interoperability.Base.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Factories;

/// <summary>
/// Builds the task scheduling domain's objects; its implementation adds nothing to the shared base.
/// </summary>
public interface ITaskSchedulingObjectFactory : IObjectFactory
{
}
