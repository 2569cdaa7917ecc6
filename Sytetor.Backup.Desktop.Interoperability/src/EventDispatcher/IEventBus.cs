/*
 * Topic-based event bus: topics are created per event type, joined and left by passing consumer
 * data, deleted by name alone, and published to with an optional error callback.
 */
namespace Sytetor.Backup.Desktop.Interoperability.EventDispatcher
{
    public interface IEventBus
    {
        Task<bool> CreateTopicAsync<TEvent>(string topicName) where TEvent : IEvent;

        Task SubscribeTopicAsync<TEvent>(string topicName, object consumerData)
            where TEvent : IEvent;

        Task UnSubscribeTopicAsync<TEvent>(string topicName, object consumerData)
            where TEvent : IEvent;

        Task DeleteTopicAsync(string topicName);

        Task PublishAsync<TEvent>(TEvent @event, string topicName, Action<Exception>? onError = null)
            where TEvent : IEvent;

        void ClearMessages();
    }
}
