/*
 * Exercises the event factory and topic helpers. Stateful and change events take their topic name
 * from the event type's topic key, carry the given payload by reference and get a non-empty id. A
 * clone copies the id and topic into a separate object, and a topic list gives an enum's keys as
 * names.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.Interoperability;

public class EventPlumbingTests
{
    /// <summary>
    /// xUnit builds a new test-class instance for each fact, so each test gets its own factory.
    /// </summary>
    private readonly EventFactory _factory = new();

    [Fact]
    public void StatefulEvent_CarriesItsDataOnTheTopicNamedByItsKey()
    {
        var exception = new InvalidOperationException("failed");

        var @event = _factory.CreateStatefulEvent<Exception, ApplicationExceptionEvent, ApplicationTopic>(null, exception);

        // The topic comes out as the name of ApplicationTopic.ExceptionOccurred, so
        // ApplicationExceptionEvent is tied to that key.
        Assert.Equal(nameof(ApplicationTopic.ExceptionOccurred), @event.Topic);
        Assert.Same(exception, @event.Data);
        Assert.NotEqual(Guid.Empty, @event.Id);
    }

    [Fact]
    public void ChangeEvent_CarriesOldAndNewValueOnItsConfigurationTopic()
    {
        var oldPolicy = new ClientPolicy { LanguageCode = "en" };
        var newPolicy = new ClientPolicy { LanguageCode = "de" };

        var @event = _factory.CreateChangeEvent<ClientPolicy, ClientPolicyConfigurationChangedEvent, ConfigurationTopic>(null, oldPolicy, newPolicy);

        Assert.Equal(nameof(ConfigurationTopic.ClientPolicyUpdated), @event.Topic);
        Assert.Same(oldPolicy, @event.OldValue);
        Assert.Same(newPolicy, @event.NewValue);
    }

    [Fact]
    public void Clone_GivesEachSubscriberItsOwnEventWithTheSameContent()
    {
        var @event = _factory.CreateStatefulEvent<Exception, ApplicationExceptionEvent, ApplicationTopic>(null, new Exception());

        var copy = (ApplicationExceptionEvent)@event.Clone();
        // Only the copy's flag is set. The original's flag staying false shows the clone does not
        // share that state with it.
        copy.IsPublished = true;

        Assert.NotSame(@event, copy);
        Assert.Equal(@event.Id, copy.Id);
        Assert.Equal(@event.Topic, copy.Topic);
        Assert.False(@event.IsPublished);
    }

    [Fact]
    public void TopicList_ListsEveryKeyByName()
    {
        var topics = new TopicList<SynchronizationTopic>();

        // Assert.Equal on sequences compares element by element, so Topics must list the names in
        // exactly this order.
        Assert.Equal(new[] { "VersionReady", "SynchronizationResult" }, topics.Topics);
        Assert.Equal("SynchronizationResult", topics.GetTopic(SynchronizationTopic.SynchronizationResult));
    }
}
