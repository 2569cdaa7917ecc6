using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Factories;

/// <summary>
/// Builds the task scheduling domain's service requests and responses; its implementation adds nothing to the shared base.
/// </summary>
public interface ITaskSchedulingMessageFactory : IServiceMessageFactory
{
}
