/*
 * Tests the event bus from the Startup container. Topics are created by name, consumers resolved
 * from the container start on a topic with a handler, and published events reach the consumers of
 * that topic. Each test gets a fresh container, disposed after the test. StartConsumerAsync starts
 * a consumer with 1 as its second argument. Its default handler records each message under a lock,
 * since handlers run away from the test's thread.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Tests.Share;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.EventDispatcher;

[Collection(CoreCollection.Name)]
public class TPLEventBusTests : IDisposable
{
    private readonly StartupContainer _container = new();
    private readonly IEventBus _eventBus;

    public TPLEventBusTests() => _eventBus = _container.Resolve<IEventBus>();

    public void Dispose() => _container.Dispose();

    /// <summary>
    /// Builds an ApplicationExceptionEvent whose Data is an exception carrying the message, which
    /// handlers read back as e.Data.Message.
    /// </summary>
    private static ApplicationExceptionEvent NewEvent(string message)
        => new EventFactory().CreateStatefulEvent<Exception, ApplicationExceptionEvent, ApplicationTopic>(null, new Exception(message));

    private async Task<(IConsumer<ApplicationExceptionEvent> Consumer, List<string> Received)> StartConsumerAsync(string topic, Func<ApplicationExceptionEvent, Task>? operation = null)
    {
        var received = new List<string>();
        var consumer = _container.Resolve<IConsumer<ApplicationExceptionEvent>>();
        await consumer.StartAsync(topic, 1, operation ?? (e =>
        {
            lock (received) received.Add(e.Data.Message);
            return Task.CompletedTask;
        }));
        return (consumer, received);
    }

    /// <summary>
    /// Polls every 10 ms for at most 200 tries, about two seconds, and returns without failing; the
    /// caller's assertions decide the result.
    /// </summary>
    private static async Task WaitForAsync(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(10);
    }

    [Fact]
    public async Task PublishedEvent_ReachesEachConsumerOfItsTopicOnly()
    {
        Assert.True(await _eventBus.CreateTopicAsync<ApplicationExceptionEvent>("status"));
        Assert.True(await _eventBus.CreateTopicAsync<ApplicationExceptionEvent>("other"));
        var first = await StartConsumerAsync("status");
        var second = await StartConsumerAsync("status");
        var other = await StartConsumerAsync("other");

        await _eventBus.PublishAsync(NewEvent("changed"), "status");

        await WaitForAsync(() => first.Received.Count == 1 && second.Received.Count == 1);
        Assert.Equal(["changed"], first.Received);
        Assert.Equal(["changed"], second.Received);
        // A short pause gives a wrongly routed event time to arrive before the other topic is
        // checked.
        await Task.Delay(50);
        Assert.Empty(other.Received);
    }

    [Fact]
    public async Task ExistingTopic_IsNotCreatedAgain_AndUnknownTopicsAreRefused()
    {
        Assert.True(await _eventBus.CreateTopicAsync<ApplicationExceptionEvent>("status"));
        // Creating an existing name again returns false.
        Assert.False(await _eventBus.CreateTopicAsync<ApplicationExceptionEvent>("status"));

        var consumer = _container.Resolve<IConsumer<ApplicationExceptionEvent>>();
        // Starting on a topic that was never created throws and leaves the consumer not Started.
        await Assert.ThrowsAsync<Exception>(() => consumer.StartAsync("missing", 1, _ => Task.CompletedTask));
        Assert.NotEqual(Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.ComponentStatus.Started, consumer.Status);

        // Without an error callback, publishing to an unknown topic throws. With one, the error
        // goes to the callback and names the topic.
        await Assert.ThrowsAsync<Exception>(() => _eventBus.PublishAsync(NewEvent("lost"), "missing"));
        Exception? reported = null;
        await _eventBus.PublishAsync(NewEvent("lost"), "missing", ex => reported = ex);
        Assert.Contains("missing", reported!.Message);
    }

    [Fact]
    public async Task AsynchronousHandlers_RunOneAtATime_WhenOneIsAllowed()
    {
        await _eventBus.CreateTopicAsync<ApplicationExceptionEvent>("status");
        int running = 0, mostRunning = 0, finished = 0;
        await StartConsumerAsync("status", async e =>
        {
            // running counts handlers inside their delay and mostRunning keeps its peak, so a peak
            // of 1 means no two handlers overlapped.
            mostRunning = Math.Max(mostRunning, Interlocked.Increment(ref running));
            await Task.Delay(50);
            Interlocked.Decrement(ref running);
            Interlocked.Increment(ref finished);
        });

        await _eventBus.PublishAsync(NewEvent("first"), "status");
        await _eventBus.PublishAsync(NewEvent("second"), "status");
        // Both 50 ms handlers must finish; run one at a time, they take about 100 ms.
        await WaitForAsync(() => finished == 2);

        Assert.Equal(2, finished);
        Assert.Equal(1, mostRunning);
    }

    [Fact]
    public async Task FailingHandler_DoesNotStopLaterEvents_AndStoppedConsumerGetsNoMore()
    {
        await _eventBus.CreateTopicAsync<ApplicationExceptionEvent>("status");
        var received = new List<string>();
        var (consumer, _) = await StartConsumerAsync("status", e =>
        {
            // The first event's handler throws; the second event must still be delivered.
            if (e.Data.Message == "bad") throw new InvalidOperationException("handler failed");
            lock (received) received.Add(e.Data.Message);
            return Task.CompletedTask;
        });

        await _eventBus.PublishAsync(NewEvent("bad"), "status");
        await _eventBus.PublishAsync(NewEvent("good"), "status");
        await WaitForAsync(() => received.Count == 1);
        Assert.Equal(["good"], received);

        // After StopAsync, a later event must not reach the handler, checked after a 50 ms pause.
        await consumer.StopAsync();
        await _eventBus.PublishAsync(NewEvent("after stop"), "status");
        await Task.Delay(50);
        Assert.Equal(["good"], received);
    }
}
