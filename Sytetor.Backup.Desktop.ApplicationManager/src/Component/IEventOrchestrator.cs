/*
 * Declares a context-bound component exposing only an asynchronous start and stop, each yielding a
 * bool.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;

namespace Sytetor.Backup.Desktop.ApplicationManager.Component;

public interface IEventOrchestrator : IComponent<IApplicationManagerContext>
{
    Task<bool> StartAsync();

    Task<bool> StopAsync();
}
