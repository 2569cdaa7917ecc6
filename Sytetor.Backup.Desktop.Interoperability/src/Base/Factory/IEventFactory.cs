/*
 * Declares the creation of change events and stateful events attributed to a source component.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Event;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Factory;

public interface IEventFactory
{
    /// <summary>
    /// The event type appears only in the return type and the constraints, so callers must give all
    /// three type arguments. The new() constraint lets the factory construct the event.
    /// </summary>
    public TChangeEvent CreateChangeEvent<TChangeSubject, TChangeEvent, TChangeEventTopicKey>(
        IComponent source,
        TChangeSubject oldValue, 
        TChangeSubject newValue)
        where TChangeEvent : ChangeEventBase<TChangeSubject, TChangeEventTopicKey>, new()
        where TChangeEventTopicKey : Enum;
    
    public TStatefulEvent CreateStatefulEvent<TStateData, TStatefulEvent, TStatefulEventTopicKey>(
        IComponent source,
        TStateData stateData)
        where TStatefulEvent : StatefulEventBase<TStateData, TStatefulEventTopicKey>, new()
        where TStatefulEventTopicKey : Enum;
}
