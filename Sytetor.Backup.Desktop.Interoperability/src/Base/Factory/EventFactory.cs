/*
 * Builds change events and state events for a component, stamping each with a new Guid and the
 * local time of creation. The caller picks the concrete event type through the generic parameters.
 * That type needs a public parameterless constructor and a base keyed by an enum topic.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Event;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Factory;

public class EventFactory : IEventFactory
{
    public TChangeEvent CreateChangeEvent<TChangeSubject, TChangeEvent, TChangeEventTopicKey>(
        IComponent source,
        TChangeSubject oldValue,
        TChangeSubject newValue)
        where TChangeEvent : ChangeEventBase<TChangeSubject, TChangeEventTopicKey>, new()
        where TChangeEventTopicKey : Enum =>
        new()
        {
            // Each call draws a fresh Guid, so two events with equal values still get distinct
            // ids. Date is local time, not UTC.
            Id = Guid.NewGuid(),
            Date = DateTime.Now,
            Source = source,
            OldValue = oldValue,
            NewValue = newValue
        };
    
     
    public TStatefulEvent CreateStatefulEvent<TStateData, TStatefulEvent, TStatefulEventTopicKey>(
        IComponent source,
        TStateData stateData)
        where TStatefulEvent : StatefulEventBase<TStateData, TStatefulEventTopicKey>, new()
        where TStatefulEventTopicKey : Enum =>
        new()
        {
            Id = Guid.NewGuid(),
            Date = DateTime.Now,
            Source = source,
            Data = stateData
        };
}
