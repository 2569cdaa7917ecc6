/*
 * Publish-only view with the same PublishAsync signature as IEventBus.
 */
namespace Sytetor.Backup.Desktop.Interoperability.EventDispatcher
{
    public interface IPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event, string topicName, Action<Exception>? onError = null)
        where TEvent : IEvent;
    }
}
