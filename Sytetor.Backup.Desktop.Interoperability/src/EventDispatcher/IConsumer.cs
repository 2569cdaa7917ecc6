/*
 * Reads events of one type from a named topic and runs the given operation on each, with
 * numOfParallel setting how many run in parallel.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;

namespace Sytetor.Backup.Desktop.Interoperability.EventDispatcher
{
    public interface IConsumer<TEvent> : IComponent<ICommonContext>
        where TEvent : class, IEvent
    {
        Task StartAsync(string topic, int numOfParallel, Func<TEvent, Task> operation);

        Task StopAsync();
    }
}
