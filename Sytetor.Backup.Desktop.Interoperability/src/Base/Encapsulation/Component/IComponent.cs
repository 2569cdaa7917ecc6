/*
 * Defines what every component exposes: an identity, a name, a ComponentStatus, freeze and
 * unfreeze operations that report success, and both sync and async disposal; the generic form adds
 * its context and an optional logger.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Context;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component
{
    public enum ComponentStatus
    {
        Idle,
        Running,
        Paused,
        Stopped,
        Faulted,
        Started,
    }

    public interface IComponent : IDisposable, IAsyncDisposable
    {
        Guid Id { get; }
        string Name { get; }
        ComponentStatus Status { get; }
        Task<bool> FreezeAsync();
        Task<bool> DeFreezeAsync();
    }

    public interface IComponent<out TContext> : IComponent where TContext : IContext
    {
        TContext Context { get; }
        Microsoft.Extensions.Logging.ILogger? Logger { get; }
    }

}
