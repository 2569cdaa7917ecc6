/*
 * Layers abstract event bases over the dispatcher's EventBase: derived events supply an enum topic
 * key that becomes the string topic, and the optional bases add a state payload or an old and new
 * value pair.
 */
using System;
using EventBase = Sytetor.Backup.Desktop.Interoperability.EventDispatcher.EventBase;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Event;

public abstract class TopicSafeEventBase<TTopicEnumeration> : EventBase where TTopicEnumeration : Enum
{
    /// <summary>
    /// The topic is the enum key's ToString, so subscribers match on the member name.
    /// </summary>
    public override string Topic => TopicKeyInternal.ToString();
    protected abstract TTopicEnumeration TopicKeyInternal { get; }
}


public abstract class StatefulEventBase<TStateData, TTopicEnumeration> : TopicSafeEventBase<TTopicEnumeration>
    where TTopicEnumeration : Enum
{
    public virtual TStateData Data { get; set; }
}

public abstract class ChangeEventBase<TSubject, TTopicEnumeration> : TopicSafeEventBase<TTopicEnumeration>
    where TTopicEnumeration : Enum
{
    public TSubject OldValue { get; set; }
    public TSubject NewValue { get; set; }
}
