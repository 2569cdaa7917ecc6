using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling;

/// <summary>
/// The task scheduling module, as the application's module manager starts, stops and registers it.
/// </summary>
public interface ITaskSchedulingModule : IModule
{
}
